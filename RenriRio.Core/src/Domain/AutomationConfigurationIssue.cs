/*
 * Pairs a short code and a severity with a readable message.
 */
namespace RenriRio.Core.Domain;

public sealed record AutomationConfigurationIssue(string Code, AutomationIssueSeverity Severity, string Message);

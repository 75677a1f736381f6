/*
 * Severities run from 1 to 3, so a default of 0 matches no named member.
 */
namespace RenriRio.Core.Domain;

public enum AutomationIssueSeverity { Information = 1, Warning = 2, Critical = 3 }

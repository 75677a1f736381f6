/*
 * Members start at 1, so a zero value matches no named member.
 */
namespace RenriRio.Core.UseCases;

public enum AutomationScopeDisposition { Included=1, NeedsReview=2 }

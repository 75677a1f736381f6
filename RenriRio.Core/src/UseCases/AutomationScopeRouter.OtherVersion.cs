// Kept out of the build (see the csproj's "duplicate of ... kept out" list). From AutomationScopeRouter.cs:
// another version of AutomationScopeDisposition (Normal, SourceRowOutOfScope). AutomationScopeDisposition.cs
// declares the one the router returns (Included = 1, NeedsReview = 2).
namespace RenriRio.Core.UseCases;

/// <summary>
/// Normal keeps a row in automated scope; SourceRowOutOfScope routes it out.
/// </summary>
public enum AutomationScopeDisposition { Normal, SourceRowOutOfScope }

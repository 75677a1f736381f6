// Kept out of the build (see the csproj's "duplicate of ... kept out" list). From CommercialAccessPresentation.cs:
// another version of CommercialHighlightTone (Positive, no Locked). CommercialAccessController.cs declares the one
// the highlights and CommercialAccessWindow use (Standard, Success, Warning, Locked).
namespace RenriRio.Wpf.CommercialAccess;

public enum CommercialHighlightTone
{
    Standard,
    Positive,
    Warning,
}

/*
 * Carries the five raw text fields to analyze, and any field left out defaults to empty.
 */
namespace RenriRio.Core.Intelligence;

public sealed record MepIntelligenceText(
    string Path = "",
    string FileName = "",
    string SheetName = "",
    string Section = "",
    string Description = "");

namespace RenriRio.Core.UseCases;

/// <summary>The package a breakdown row is filed under: a stable key, the title shown, and why it was chosen.</summary>
public sealed record BreakdownPackageSection(string Key, string Title, string Evidence);

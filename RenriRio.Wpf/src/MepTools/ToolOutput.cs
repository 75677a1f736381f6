namespace RenriRio.Wpf.MepTools;

/// <summary>One result line of a tool: a bilingual label ("English|عربي"), its value and unit.</summary>
public sealed record ToolOutput(string Label, double Value, string Unit);

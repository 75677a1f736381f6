using System;
using System.Collections.Generic;

namespace RenriRio.Wpf.MepTools;

/// <summary>A single editable input used by a tool calculator.</summary>
public sealed record ToolField(string Key, string Label, double Default, string? Category = null, string? Unit = null);

/// <summary>
/// A tool catalog entry: its identity and display text, the editable inputs, the optional
/// selectable options, the calculate function and the assumptions shown with the result.
/// </summary>
public sealed record ToolDefinition(
    string Id,
    string Title,
    string Description,
    string Group,
    string Glyph,
    string Keywords,
    ToolField[] Fields,
    ToolChoice[]? Choices,
    Func<Dictionary<string, double>, Dictionary<string, int>, ToolCalculation> Calculate,
    string Assumptions);

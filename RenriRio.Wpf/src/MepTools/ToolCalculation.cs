/*
 * Result record pairing an array of tool outputs with an optional note, empty by default.
 */
namespace RenriRio.Wpf.MepTools;

public sealed record ToolCalculation(ToolOutput[] Outputs, string Note = "");

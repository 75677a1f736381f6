/*
 * Immutable record holding one string per breakdown filter, five in all.
 */
namespace RenriRio.Wpf.ViewModels;

public sealed record BreakdownFilterSelection(string System, string Location, string BuildingType, string Unit, string RfqStatus);

/*
 * Enumerates the nine kinds of edit that a breakdown can record.
 */
using System.Text.Json;

namespace RenriRio.Wpf.ViewModels;

internal enum BreakdownEditKind
{
    Added,
    Deleted,
    Combined,
    ValueChanged,
    EngineeringChanged,
    AnalysisChanged,
    TenderChanged,
    DisciplineTransferred,
    PresentationOrdered
}

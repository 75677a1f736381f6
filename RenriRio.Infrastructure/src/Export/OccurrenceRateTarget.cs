/*
 * Pairs a breakdown rate target with the path of the workbook it belongs to.
 */
namespace RenriRio.Infrastructure.Export;

internal sealed record OccurrenceRateTarget(string WorkbookPath, BreakdownRateTarget Target);

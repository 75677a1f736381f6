/*
 * Holds the counts and source details of one imported tender study as an immutable record;
 * StudyDate may be null while ImportedAtUtc cannot.
 */
namespace RenriRio.Core.Domain;

public sealed record TenderStudySummary(
    string Id,
    string ProjectName,
    DateTimeOffset? StudyDate,
    string StudyDateSource,
    string SourceWorkbook,
    string WorkbookHash,
    string Currency,
    string Disciplines,
    DateTimeOffset ImportedAtUtc,
    int Version,
    long ItemCount,
    long MechanicalItems,
    long ElectricalItems);

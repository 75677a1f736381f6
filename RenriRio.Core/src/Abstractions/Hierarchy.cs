/*
 * Immutable input and result records: the input carries a source's item identifiers and text
 * fields, and the result assigns it discipline, package, system, family and variant names.
 */
namespace RenriRio.Core.Abstractions;

public sealed record HierarchyInput(
    string SourceId,
    IReadOnlyList<string> ItemIds,
    string Discipline,
    string Description,
    string Unit,
    string GeneralDescription,
    string Headings,
    string FamilyHint,
    string Specification,
    string WorkStage);

/// <summary>
/// Each level has its own integer order, and one confidence value covers the whole result.
/// </summary>
public sealed record HierarchyResult(
    string SourceId,
    string Discipline,
    string Package,
    string System,
    string Family,
    string Variant,
    int PackageOrder,
    int SystemOrder,
    int FamilyOrder,
    int VariantOrder,
    double Confidence);

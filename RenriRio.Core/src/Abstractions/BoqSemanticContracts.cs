namespace RenriRio.Core.Abstractions;

/// <summary>
/// One bill line as the semantic classifier judged it: whether it is a BOQ item, its discipline,
/// system, family and size labels, a confidence from 0 to 1 and up to ten reason codes.
/// </summary>
public sealed record BoqSemanticItem(
    string SourceId,
    bool IsBoqItem,
    string Discipline,
    string System,
    string Family,
    string Size,
    double Confidence,
    IReadOnlyList<string> ReasonCodes);

/// <summary>
/// A source row with the context it is read in: its section, the general description above it and
/// the text of the rows just before and after it.
/// </summary>
public sealed record BoqContextInput(
    string SourceId,
    string Description,
    string Unit,
    string Section,
    string GeneralDescription,
    string PreviousText,
    string NextText);

/// <summary>
/// The context reading of one row. The labels come from the closed sets of
/// SemanticContextValidation (RowKinds, Disciplines, Stages, Scopes).
/// </summary>
public sealed record BoqContextResult(
    string SourceId,
    string RowKind,
    string Discipline,
    string System,
    string Family,
    string WorkStage,
    string CommercialScope,
    double Confidence);

/// <summary>A template column header with the text of the cells around it.</summary>
public sealed record TemplateHeaderInput(string SourceId, string Text, string Neighbours);

/// <summary>The role a template header plays (one of SemanticContextValidation.HeaderRoles) and the confidence in it.</summary>
public sealed record TemplateHeaderResult(string SourceId, string Role, double Confidence);

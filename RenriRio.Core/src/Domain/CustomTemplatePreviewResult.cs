/*
 * Immutable record bundling a custom template preview's workbook, definition, validation outcome
 * and warnings.
 */
using System.Collections.Generic;

namespace RenriRio.Core.Domain;

public sealed record CustomTemplatePreviewResult(
    string PreviewWorkbook,
    CustomBreakdownTemplateDefinition Template,
    CustomTemplateExportValidation Validation,
    IReadOnlyList<string> Warnings);

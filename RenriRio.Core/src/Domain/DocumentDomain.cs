/*
 * Immutable records describing a page's words and text, a request to OCR a document, and the text,
 * geometry and confidence around one region of a page.
 */
using System.Collections.Generic;

namespace RenriRio.Core.Domain;

/// <summary>
/// Rulings defaults to null rather than an empty list, so readers must check it before use.
/// </summary>
public sealed record DocumentPageLayout(
    int PageNumber,
    double Width,
    double Height,
    IReadOnlyList<DocumentWord> Words,
    string RawText,
    string Provider,
    string RenderedPagePath = "",
    IReadOnlyList<DocumentBoundingBox>? Rulings = null
);

/// <summary>
/// When omitted, RenderDpi is 350 and PageNumbers is null.
/// </summary>
public sealed record DocumentOcrRequest(
    string SourceFile,
    DocumentIngestionPurpose Purpose,
    string DocumentHash,
    IReadOnlyCollection<int>? PageNumbers = null,
    int RenderDpi = 350
);

/// <summary>
/// Record equality compares ColumnNames by reference, so two contexts holding equal names in
/// separate lists are unequal.
/// </summary>
public sealed record LocalDocumentContext(
    string SourceFile,
    int PageNumber,
    string RegionId,
    string CardId,
    string RawText,
    string NearbyText,
    string HeaderText,
    IReadOnlyList<string> ColumnNames,
    DocumentBoundingBox Bounds,
    double PageWidth,
    double PageHeight,
    bool IsScanned,
    decimal OcrConfidence,
    decimal GeometryConfidence,
    string RenderedPagePath = ""
);

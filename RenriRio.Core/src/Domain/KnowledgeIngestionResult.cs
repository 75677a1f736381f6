/*
 * Immutable tally of accepted entries, rejected entries and error messages for one source file.
 */
using System.Collections.Generic;

namespace RenriRio.Core.Domain;

public sealed record KnowledgeIngestionResult(
    string SourceFile,
    int Accepted,
    int Rejected,
    IReadOnlyList<string> Errors);

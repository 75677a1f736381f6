/*
 * Identifies a cost source by file, hash, parser version and type.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Domain;

public sealed record CostSourceRegistration(
    string SourceFile,
    string SourceHash,
    string ParserVersion,
    CostSourceType SourceType,
    string DocumentName);

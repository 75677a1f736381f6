/*
 * Immutable record pairing a matched alias with its canonical name, family, category and a
 * fuzzy-match flag.
 */
using System.Collections.Concurrent;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

public sealed record MepAliasMatch(
    string Canonical,
    string Family,
    string Category,
    string MatchedAlias,
    bool Fuzzy);

/*
 * Immutable rule that ties an alias, required terms and excluded terms to a discipline's canonical
 * section.
 */
namespace RenriRio.Core.Domain;

public sealed record TaxonomyRule(
    string RuleId,
    MepDiscipline Discipline,
    string CanonicalSection,
    string Group,
    string Alias,
    int Priority,
    string Scope,
    string[] RequiredTerms,
    string[] ExcludedTerms,
    string Anchor,
    bool Enabled);

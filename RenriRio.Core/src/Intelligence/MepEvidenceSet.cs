using System;
using System.Collections.Generic;
using System.Linq;

namespace RenriRio.Core.Intelligence
{
    /// <summary>
    /// Normalized token with its position in one semantic text source.
    /// </summary>
    public sealed record MepToken(string Value, int Index);

    /// <summary>
    /// Normalized semantic text with traceable token boundaries.
    /// </summary>
    public sealed record MepNormalizedText(
        MepTextSourceKind SourceKind,
        string Original,
        string Value,
        IReadOnlyList<MepToken> Tokens)
    {
        /// <summary>
        /// Emptiness is judged by tokens, not by Value, so text that normalizes to no tokens counts
        /// as empty.
        /// </summary>
        public bool IsEmpty => Tokens.Count == 0;
    }

    /// <summary>
    /// Canonical terminology alias.
    /// </summary>
    public sealed record MepTerminologyAlias(
        string Value,
        MepTermLanguage Language);

    /// <summary>
    /// Normalized semantic terminology entry.
    /// </summary>
    public sealed record MepTerminologyEntry(
        string Id,
        string Name,
        MepTerminologyDomain Domain,
        MepEvidenceStrength Strength,
        IReadOnlyList<MepTerminologyAlias> Aliases);

    /// <summary>
    /// Semantic evidence only. Deliberately excludes buckets, roles, execution state and WBS concepts.
    /// </summary>
    public sealed record MepEvidenceContribution(
        string TerminologyId,
        string CanonicalTerm,
        MepTerminologyDomain Domain,
        MepEvidenceStrength Strength,
        double ConfidenceContribution,
        MepTextSourceKind SourceKind,
        string MatchedAlias,
        MepTermLanguage Language,
        int FirstToken,
        int TokenCount);

    /// <summary>
    /// Terminology evidence set. Contains no engineering decision.
    /// </summary>
    public sealed record MepEvidenceSet(
        string TerminologyVersion,
        IReadOnlyList<MepEvidenceContribution> Contributions)
    {
        public bool HasRecognizedTerminology => Contributions.Count > 0;

        /// <summary>
        /// True only when there is at least one contribution and every one is MepContainer; an
        /// empty set is not container-only, since All would return true on an empty list.
        /// </summary>
        public bool IsContainerOnly =>
            Contributions.Count > 0 &&
            Contributions.All(static item => item.Domain == MepTerminologyDomain.MepContainer);

        /// <summary>
        /// Sums ConfidenceContribution over Mechanical items only; container and electrical items
        /// never count here. Two mechanical hits of 0.4 and 0.35 give 0.75, and no set gives less
        /// than 0 unless a contribution is negative.
        /// </summary>
        public double MechanicalEvidence =>
            Contributions
                .Where(static item => item.Domain == MepTerminologyDomain.Mechanical)
                .Sum(static item => item.ConfidenceContribution);

        /// <summary>
        /// Same rule as MechanicalEvidence for the Electrical domain; with no electrical
        /// contributions the sum is 0.
        /// </summary>
        public double ElectricalEvidence =>
            Contributions
                .Where(static item => item.Domain == MepTerminologyDomain.Electrical)
                .Sum(static item => item.ConfidenceContribution);
    }
}

/*
 * Holds the records for standards work in pricing: a project's request for a standard, the
 * standard actually applied (with edition, evidence and override flag), and a per-country pack of
 * standard ids, defaults, terminology and authorities. A selection left at its defaults is active,
 * project-specified and at priority 40. The two classes set their status fields to fixed starting
 * values in their constructors, so a different status must come from an object initializer or a
 * `with` expression.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenriRio.Core.PricingIntelligence;

namespace RenriRio.Core.PricingIntelligence
{
    // =========================================================================
    // SELECTION & APPLICATION LAYER
    // =========================================================================

    public sealed record ProjectStandardSelection(
        string StandardId,
        string Edition = "",
        ContextTarget? Target = null,
        string Region = "",
        string Jurisdiction = "",
        string Authority = "",
        bool IsActive = true,
        bool IsCountryDefault = false,
        bool IsProjectSpecified = true,
        bool IsEngineerOverride = false,
        int Priority = 40,
        PricingEvidence? Evidence = null
    );

    /// <summary>
    /// Binds a definition to the edition and evidence used, and says whether it was set by hand.
    /// </summary>
    public sealed record AppliedStandard
    {
        public StandardDefinition Definition { get; init; }
        public string Edition { get; init; }
        public PricingEvidence? Evidence { get; init; }
        public bool ManualOverride { get; init; }
        public EditionResolutionState EditionState { get; init; } = EditionResolutionState.NotSpecified;

        /// <summary>
        /// Null and empty editions both show as "Not Specified"; "Rev A" shows as is.
        /// </summary>
        public string DisplayEdition => string.IsNullOrEmpty(Edition) ? "Not Specified" : Edition;

        /// <summary>
        /// EditionState is not a parameter, so every instance begins as NotSpecified until an
        /// initializer sets it.
        /// </summary>
        public AppliedStandard(StandardDefinition Definition, string Edition, PricingEvidence Evidence, bool ManualOverride = false)
        {
            this.Definition = Definition;
            this.Edition = Edition;
            this.Evidence = Evidence;
            this.ManualOverride = ManualOverride;
            this.EditionState = EditionResolutionState.NotSpecified;
        }

        /// <summary>
        /// Yields the four constructor values only; EditionState is not among them.
        /// </summary>
        public void Deconstruct(out StandardDefinition Definition, out string Edition, out PricingEvidence? Evidence, out bool ManualOverride)
        {
            Definition = this.Definition;
            Edition = this.Edition;
            Evidence = this.Evidence;
            ManualOverride = this.ManualOverride;
        }
    }

    // Country Pack Record
    public sealed record CountryEngineeringPack
    {
        public string Country { get; init; }
        public string Name { get; init; }
        public string Version { get; init; }
        public string Coverage { get; init; }
        /// <summary>
        /// Record equality compares these arrays and the dictionary by reference, so two packs with
        /// equal contents in separate arrays are not equal.
        /// </summary>
        public string[] StandardIds { get; init; }
        public string[] DefaultStandardIds { get; init; }
        public Dictionary<string, string> Terminology { get; init; }
        public string[] Authorities { get; init; }
        public string[] MissingAreas { get; init; }
        public CountryCoverageStatus CoverageStatus { get; init; } = CountryCoverageStatus.Partial;

        /// <summary>
        /// The arrays and dictionary are stored as passed, so later changes by the caller show
        /// through the pack.
        /// </summary>
        public CountryEngineeringPack(string Country, string Name, string Version, string Coverage, string[] StandardIds, string[] DefaultStandardIds, Dictionary<string, string> Terminology, string[] Authorities, string[] MissingAreas)
        {
            this.Country = Country;
            this.Name = Name;
            this.Version = Version;
            this.Coverage = Coverage;
            this.StandardIds = StandardIds;
            this.DefaultStandardIds = DefaultStandardIds;
            this.Terminology = Terminology;
            this.Authorities = Authorities;
            this.MissingAreas = MissingAreas;
            // Every pack starts as Partial whatever the Coverage text says.
            this.CoverageStatus = CountryCoverageStatus.Partial;
        }

        /// <summary>
        /// CoverageStatus is not among the outputs, so deconstructing a pack drops it.
        /// </summary>
        public void Deconstruct(out string Country, out string Name, out string Version, out string Coverage, out string[] StandardIds, out string[] DefaultStandardIds, out Dictionary<string, string> Terminology, out string[] Authorities, out string[] MissingAreas)
        {
            Country = this.Country;
            Name = this.Name;
            Version = this.Version;
            Coverage = this.Coverage;
            StandardIds = this.StandardIds;
            DefaultStandardIds = this.DefaultStandardIds;
            Terminology = this.Terminology;
            Authorities = this.Authorities;
            MissingAreas = this.MissingAreas;
        }
    }
}

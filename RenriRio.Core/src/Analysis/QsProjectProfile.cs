using System;
using System.Collections.Generic;
using RenriRio.Core.Domain;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.PricingIntelligence;

namespace RenriRio.Core.Analysis;

/// <summary>
/// Extended profile for the QS decision engine, carrying environment markets, territorial codes,
/// and project classification settings.
/// </summary>
/// <remarks>
/// The sealed record provides value semantics for stable comparison and serialization.
/// </remarks>
public sealed record QsProjectProfile
{
    /// <summary>
    /// Gets the user-specified pricing basis overrides (currency and date).
    /// </summary>
    public PricingBasisSettings PricingBasis { get; init; } = new();

    /// <summary>
    /// Gets the settings for the internal dynamic annotation engine.
    /// </summary>
    public DynamicProjectSettings Dynamic { get; init; } = new();

    /// <summary>
    /// Gets the country of the project.
    /// </summary>
    public string Country { get; init; } = "";

    /// <summary>
    /// Gets the market profile identifier.
    /// </summary>
    public MarketProfile Market { get; init; }

    /// <summary>
    /// Gets the language code.
    /// </summary>
    public string Language { get; init; } = "en";

    /// <summary>
    /// Gets the code profile identifier.
    /// </summary>
    public string CodeProfile { get; init; } = "";

    /// <summary>
    /// Gets the code edition.
    /// </summary>
    public string CodeEdition { get; init; } = "";

    /// <summary>
    /// Gets the version of the country profile.
    /// </summary>
    public string CountryProfileVersion { get; init; } = "";

    /// <summary>
    /// Gets the list of country rules.
    /// </summary>
    public List<CountryRule> CountryRules { get; init; } = [];

    /// <summary>
    /// Gets the date used for pricing.
    /// </summary>
    public DateOnly PricingDate { get; init; } = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Gets the unit system (e.g. Metric, Imperial).
    /// </summary>
    public string UnitSystem { get; init; } = "Metric";

    /// <summary>
    /// Gets the project type (e.g. Residential, Commercial, Industrial).
    /// </summary>
    /// <remarks>
    /// Stays empty when the project type is unknown.
    /// </remarks>
    public string ProjectType { get; init; } = "";

    /// <summary>
    /// Gets the contract pricing type (e.g. Fixed Price, Cost Plus, Time and Materials).
    /// </summary>
    /// <remarks>
    /// Stays empty when the contract type is unknown.
    /// </remarks>
    public string ContractPricingType { get; init; } = "";

    /// <summary>
    /// Gets the construction stages carried by the project (e.g. design, supply, execution).
    /// </summary>
    /// <remarks>
    /// Stays empty until stages are classified.
    /// </remarks>
    public List<WorkStage> WorkStages { get; init; } = [];

    /// <summary>
    /// Gets the detected commercial scope posture (e.g. supplier-only, EPC, design-build).
    /// </summary>
    /// <remarks>
    /// Supplied explicitly by the caller; it is not inferred from the stage list.
    /// </remarks>
    public CommercialScope CommercialScope { get; init; }

    /// <summary>
    /// Gets the project-wide tender commercial basis (delivery, pricing model, markup, fees, currency, validity, contingency, escalation).
    /// </summary>
    public TenderCommercialBasis CommercialBasis { get; init; } = new();
}

/*
 * Record bundling one country's code, version, bilingual name and its rule list.
 */
namespace RenriRio.Core.Analysis;

public sealed record CountryProfile(string CountryCode, string Version, BilingualText Name, List<CountryRule> Rules);

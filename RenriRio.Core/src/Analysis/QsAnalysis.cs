/*
 * Bilingual display text, English with an optional Arabic form, and the catalogue record a
 * bill-of-quantities item is matched against.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis;

public sealed record BilingualText(string En, string Ar = "")
{
    public string Display(string language) => language == "ar" && Ar.Length > 0 ? Ar : En;
}

public sealed record CanonicalItem(string Id, MepDiscipline Discipline, string Section, string Family, BilingualText Name, BilingualText Description, string Unit);

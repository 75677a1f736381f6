/*
 * Turns an MEP item description into a family descriptor and a " | " joined key. Item type comes
 * from DynamicFamilyCatalog recognition and is refined for pipe fittings. Material is taken from
 * the first matching phrase group in the normalized primary subject. Size and PN rating are read
 * by regex from the raw primary subject. Parts that are blank or "GENERIC" are left out of the
 * key.
 */
using System.Text;
using System.Text.RegularExpressions;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

/// <summary>
/// FamilyKey is derived by Build from the other fields, so it changes whenever any of them does.
/// </summary>
public sealed record MepFamilyDescriptor(MepDiscipline Discipline,string ItemType,string Material,string SizeOrCapacity,string Rating,string FamilyKey);

public static partial class FamilyKeyBuilder
{
    public static MepFamilyDescriptor Build(string description,MepDiscipline discipline)
    {
        // Phrase matching uses the normalized primary subject, while recognition below receives
        // the whole description, with null turned into an empty string.
        var normalized=TextNormalizer.Normalize(DynamicFamilyCatalog.RawPrimarySubject(description));
        var family=DynamicFamilyCatalog.Default.Recognize(description??"","",discipline,"");
        var itemType=family?.LegacyItemType??"GENERIC";
        // Fitting groups are tried in order, so a subject naming both a coupling and an elbow
        // becomes COUPLING. With no fitting term the catalog's type is kept.
        if(family?.Id=="M-PIPE-FITTING"){
            var fittingType=FirstMatch(normalized,
                ("COUPLING",["coupling","socket","جلبة"]),
                ("ELBOW",["elbow","bend","كوع"]),
                ("TEE",["tee","تيه"]),
                ("REDUCER",["reducer","مسلبة"]));
            if(fittingType!="GENERIC") itemType=fittingType;
        }
        // Earlier groups win when several materials appear, and plain PVC is checked last, after
        // UPVC and CPVC.
        var material=FirstMatch(normalized,
            ("PPR",["ppr","polypropylene","بولي بروبلين"]),("UPVC",["upvc","u pvc"]),
            ("CPVC",["cpvc","c pvc"]),("HDPE",["hdpe","high density polyethylene"]),
            ("COPPER",["copper","نحاس"]),("GALVANIZED_STEEL",["galvanized steel","galvanised steel","حديد مجلفن"]),
            ("CAST_IRON",["cast iron","حديد زهر"]),("PVC",["pvc"]));
        // Size and rating read the raw subject because they need digits, slashes and inch marks
        // that normalization may alter.
        var subjectOnly=DynamicFamilyCatalog.RawPrimarySubject(description);
        var size=ExtractSize(subjectOnly);
        var rating=ExtractRating(subjectOnly);
        // A Mechanical PPR elbow of 20mm and PN16 gives "MECHANICAL | ELBOW | PPR | 20MM | PN16".
        var parts=new[]{discipline.ToString().ToUpperInvariant(),itemType,material,size,rating}
            .Where(part=>!string.IsNullOrWhiteSpace(part)&&part!="GENERIC");
        var key=string.Join(" | ",parts);
        if(key.Length==0) key="UNCLASSIFIED";
        return new(discipline,itemType,material,size,rating,key);
    }

    /// <summary>
    /// Returns the value of the first choice with any term present as a phrase. Build treats the
    /// "GENERIC" sentinel as absent.
    /// </summary>
    private static string FirstMatch(string normalized,params (string Value,string[] Terms)[] choices)
    {
        foreach(var choice in choices)
            if(choice.Terms.Any(term=>TextNormalizer.ContainsPhrase(normalized,term))) return choice.Value;
        return "GENERIC";
    }

    private static string ExtractSize(string value)
    {
        if(string.IsNullOrWhiteSpace(value))return string.Empty;
        // FormKC folds compatibility characters, and the double prime and fraction slash become
        // '"' and '/'. Lower-casing lets the unit be compared to "inch" below.
        var source=TextNormalizer.WesternizeDigits(value.Normalize(NormalizationForm.FormKC)).ToLowerInvariant().Replace('″','"').Replace('\u2044','/');
        // DN notation is tried only when no explicit size with a unit is found, so "DN50" gives
        // value 50 with no unit, which becomes "50MM".
        var match=SizeRegex().Match(source);if(!match.Success)match=DnRegex().Match(source);
        if(!match.Success)return string.Empty;
        var number=Regex.Replace(Regex.Replace(match.Groups["value"].Value,@"\s*/\s*","/"),@"\s+","-");
        // Fractions are kept as written, with a mixed number's whole part joined by a hyphen, while
        // decimals are trimmed, so "20.0mm" gives "20MM", "1 / 2 inch" gives "1/2IN" and "1 1/2 inch" gives "1-1/2IN".
        var normalizedNumber=number.Contains('/',StringComparison.Ordinal)?number:decimal.Parse(number,System.Globalization.CultureInfo.InvariantCulture).ToString("0.###",System.Globalization.CultureInfo.InvariantCulture);
        var unit=match.Groups["unit"].Success?match.Groups["unit"].Value:"MM";
        // Inch spellings and '"' become "IN"; "in", "mm" and "cm" are just upper-cased.
        var unitCode=unit is "\"" or "inch" or "inches"?"IN":unit.ToUpperInvariant();
        return normalizedNumber+unitCode;
    }

    private static string ExtractRating(string value)
    {
        if(string.IsNullOrWhiteSpace(value))return string.Empty;
        var source=TextNormalizer.WesternizeDigits(value.Normalize(NormalizationForm.FormKC));
        var rating=RatingRegex().Match(source);
        // The number is kept as written, unlike sizes, so "pn 1.0" gives "PN1.0".
        return rating.Success?"PN"+rating.Groups["value"].Value:string.Empty;
    }

    /// <summary>
    /// Accepts an optional diameter prefix, then a whole or decimal number, a simple fraction or a
    /// mixed number, then a unit. Matching is limited by a 200 ms timeout, after which
    /// RegexMatchTimeoutException is thrown.
    /// </summary>
    [GeneratedRegex(@"(?:(?:diameter|dia|ø)\s*)?(?<value>\d+(?:\.\d+)?(?:\s*/\s*\d+|(?:\s+|-)\d+\s*/\s*\d+)?)\s*(?<unit>mm|cm|inches|inch|in|"")(?=\s|\b|$)",RegexOptions.IgnoreCase,200)]
    private static partial Regex SizeRegex();
    /// <summary>
    /// DN values take no fractions; the mm suffix is optional.
    /// </summary>
    [GeneratedRegex(@"\bdn\s*(?<value>\d+(?:\.\d+)?)(?:\s*(?<unit>mm))?\b",RegexOptions.IgnoreCase,200)]
    private static partial Regex DnRegex();
    [GeneratedRegex(@"\bpn\s*(?<value>\d+(?:\.\d+)?)\b",RegexOptions.IgnoreCase,200)]
    private static partial Regex RatingRegex();
}

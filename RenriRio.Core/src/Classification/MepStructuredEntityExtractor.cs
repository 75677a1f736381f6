/*
 * Turns a free-text MEP cost description, with its unit and brand, into a structured
 * MepCostIdentity holding family, category, material, size, ratings, capacity, electrical values,
 * cable makeup and sorted search tokens. Parse normalizes the text and reduces it to a technical
 * core, resolves engineering aliases on that core and recognizes a family through the dynamic
 * family catalog. It then runs generated regexes and keyword tests over the core. Dimensions and
 * cable are parsed before size because a match in either suppresses size extraction. Results are
 * memoized per instance, keyed on normalized description, unit and brand, but only when no learned
 * aliases are passed.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

public sealed partial class MepStructuredEntityExtractor
{
    /// <summary>
    /// Memo of finished identities with ordinal keys; it is capped at 20000 entries on insert and
    /// emptied by ClearCache. ConcurrentDictionary lets concurrent Parse calls read and add
    /// entries.
    /// </summary>
    readonly ConcurrentDictionary<string, MepCostIdentity> _cache = new(StringComparer.Ordinal);
    readonly MepDisciplineClassifier _disciplineClassifier = new();

    public MepCostIdentity Parse(string description, string unit = "", string brand = "", IReadOnlyDictionary<string,string>? learnedAliases = null)
    {
        string source=MepDescriptionNormalizer.Normalize(description);
        // Learned aliases are not part of this key, which is why both the lookup and the insert
        // are skipped when they are supplied.
        string key=source+"|"+CostTechnicalNormalizer.NormalizeUnit(unit)+"|"+MepDescriptionNormalizer.Normalize(brand);
        if(learnedAliases is null && _cache.TryGetValue(key,out MepCostIdentity? cached))return cached;
        // Every later regex and keyword test runs on this core, built from the catalog's primary
        // subject of the raw description, not on source; source only feeds the cache key.
        string core=MepDescriptionNormalizer.TechnicalCore(MepDescriptionNormalizer.Normalize(RenriRio.Core.Analysis.Dynamic.DynamicFamilyCatalog.RawPrimarySubject(description)));
        IReadOnlyList<MepAliasMatch> aliases=MepEngineeringAliasResolver.Resolve(core,learnedAliases);
        HashSet<string> aliasSet=aliases.Select(match=>match.Canonical).ToHashSet(StringComparer.Ordinal);
        var catalog = RenriRio.Core.Analysis.Dynamic.DynamicFamilyCatalog.Default;
        var primaryFamily = catalog.Recognize(description, "");
        string family = primaryFamily?.LegacyItemType ?? "GENERIC";
        // Among aliases that carry a family, this picks the one whose canonical name, with
        // underscores read as spaces, is recognized as the same canonical family as the
        // description, preferring the longest name; it then overrides the catalog's legacy item
        // type.
        var canonicalMatch = primaryFamily == null ? null : aliases.Where(a => a.Family.Length > 0 && catalog.Recognize(a.Canonical.Replace('_',' '))?.CanonicalFamily == primaryFamily.CanonicalFamily).OrderByDescending(a => a.Canonical.Length).FirstOrDefault();
        if (canonicalMatch != null) family = canonicalMatch.Family;
        // Falls back to InferCategory when no alias matched; the default GENERIC family yields an
        // empty category.
        string category=canonicalMatch?.Category ?? InferCategory(family);
        string material=InferMaterial(aliasSet,core);
        string dimensions=ParseDimensions(core);
        var cable=ParseCable(core);
        var size=ParseSize(core,dimensions,cable);
        // Spaces are stripped after upper-casing, so "pn 16" becomes "PN16" and "schedule 40"
        // below becomes "SCH40".
        string rating=Find(PnRegex(),core).ToUpperInvariant().Replace(" ",string.Empty,StringComparison.Ordinal);
        string schedule=Find(ScheduleRegex(),core).ToUpperInvariant().Replace("SCHEDULE","SCH",StringComparison.Ordinal).Replace(" ",string.Empty,StringComparison.Ordinal);
        decimal? cfm=Number(AirflowRegex(),core);
        var power=PowerRegex().Match(core);decimal? kw=Number(power);
        // A kilovolt reading is scaled to volts: "11 kv" gives 11000.
        var voltage=VoltageRegex().Match(core);decimal? volts=Number(voltage);if(volts.HasValue&&voltage.Groups["unit"].Value.Equals("kv",StringComparison.OrdinalIgnoreCase))volts*=1000;
        // The capacity regex is tried only when there is no airflow or power value and the core
        // mentions one of its units; otherwise Match.Empty fails, so Number returns null and its
        // unit group is empty.
        var captac=(!cfm.HasValue && !kw.HasValue && (core.Contains("tr",StringComparison.OrdinalIgnoreCase)||core.Contains("lps",StringComparison.OrdinalIgnoreCase)||core.Contains("l/s",StringComparison.OrdinalIgnoreCase)||core.Contains("m3/h",StringComparison.OrdinalIgnoreCase)))?CapacityRegex().Match(core):Match.Empty;
        // Capacity prefers CFM, then power, then the other capacity units. The power number is
        // kept as written here, while PowerKw below converts it.
        decimal? capacity=cfm??kw??Number(captac);
        string capacityUnit=cfm.HasValue?"CFM":(kw.HasValue?power:captac).Groups["unit"].Value.ToUpperInvariant();
        string systemValue=InferSystem(core,family,category);
        string service=InferService(core,aliases);
        bool isElectricalItem=category=="ELECTRICAL"||category=="PANEL"||category=="BREAKER";
        bool isElectricalSystem=systemValue is "ELECTRICAL"||systemValue is "LOW_CURRENT";
        bool isMechanicalSystem=systemValue is "HVAC"||systemValue is "PLUMBING"||systemValue is "FIRE_FIGHTING";
        bool isMechanicalItem=category is "PIPE" or "VALVE" or "PUMP" or "DUCT";
        // Catalog discipline wins and must name an MepDiscipline member, or Enum.Parse throws.
        // Next come electrical category or system, then mechanical, and last the general
        // classifier, which is given only the description and unit.
        MepDiscipline discipline=primaryFamily != null ? Enum.Parse<MepDiscipline>(primaryFamily.Discipline) : isElectricalItem || isElectricalSystem ? MepDiscipline.Electrical:isMechanicalSystem || isMechanicalItem ? MepDiscipline.Mechanical:_disciplineClassifier.Classify(new DisciplineItemContext(string.Empty,string.Empty,string.Empty,string.Empty,string.Empty,description,string.Empty,unit,Array.Empty<string>(),MepDiscipline.Unknown)).Discipline;
        var tokens=BuildSearchTokens(core,aliases,family,category,material,systemValue,service,size.Item2,rating,schedule,dimensions,cable.Item3,CostTechnicalNormalizer.NormalizeUnit(unit));
        // PowerKw converts horsepower and rounds to four places, so 5 hp gives 3.7285; MVA is
        // multiplied by 1000, so 1.5 mva gives 1500; kW and kVA pass through. Rating falls back to
        // the schedule when no PN was found.
        var result=new MepCostIdentity{
            Discipline=discipline,System=systemValue,Category=category,Family=family,ItemType=family,Material=material,Service=service,
            OriginalSize=size.Item1,NormalizedSize=size.Item2,SizeMm=size.Item3,SizeInch=size.Item4,NominalDn=size.Item5,
            Rating=rating.Length>0?rating:schedule,PressureClass=rating,Schedule=schedule,
            CapacityValue=capacity,CapacityUnit=capacityUnit,AirflowCfm=cfm,PowerKw=kw.HasValue&&power.Groups["unit"].Value.Equals("HP",StringComparison.OrdinalIgnoreCase)?decimal.Round(kw.Value*0.745699872m,4):kw.HasValue&&power.Groups["unit"].Value.Equals("MVA",StringComparison.OrdinalIgnoreCase)?kw.Value*1000:kw,VoltageValue=volts,
            Phases=Int(PhaseRegex(),core),Poles=Int(PolesRegex(),core),Cores=cable.Item1,CrossSectionMm2=cable.Item2,CableComposition=cable.Item3,
            Dimensions=dimensions,ConnectionType=InferConnection(core),InstallationType=InferInstallation(core),
            Conductor=material=="COPPER"?"COPPER":material=="ALUMINUM"?"ALUMINUM":string.Empty,
            Insulation=aliasSet.Contains("xlpe")||core.Contains("xlpe",StringComparison.Ordinal)?"XLPE":string.Empty,
            Sheath=aliasSet.Contains("pvc")||core.Contains("pvc",StringComparison.Ordinal)?"PVC":string.Empty,
            Brand=brand.Trim(),Standard=Find(StandardRegex(),core).ToUpperInvariant(),Unit=CostTechnicalNormalizer.NormalizeUnit(unit),
            NormalizedDescriptionEn=string.Join(' ',tokens.Where(token=>!MepDescriptionNormalizer.ContainsArabic(token))),
            NormalizedDescriptionAr=MepDescriptionNormalizer.ContainsArabic(core)?core:string.Empty,
            Aliases=aliases.SelectMany(match=>MepEngineeringAliasResolver.ExpansionTokens(match.Canonical)).Distinct(StringComparer.Ordinal).ToArray(),
            SearchTokens=tokens
        };
        // TryAdd keeps whichever entry lands first if two threads parse the same key at once.
        if(learnedAliases is null && _cache.Count<20000)_cache.TryAdd(key,result);
        return result;
    }

    public void ClearCache() => _cache.Clear();

    /// <summary>
    /// Returns the matched text, normalized label, size in mm, size in inches and nominal DN. It
    /// gives all empty when dimensions or a cable section were found, so "600x300" is not read as a
    /// pipe size. The patterns are tried in order: DN, inch, then mm.
    /// </summary>
    static (string,string,decimal?,decimal?,int?) ParseSize(string text,string dimensions,(int?,decimal?,string) cable)
    {
        if(dimensions.Length>0 || cable.Item2.HasValue)return(string.Empty,string.Empty,null,null,null);
        var dn=DnRegex().Match(text);
        // The DN value is truncated to an integer: "dn 50" gives "DN50", with 50 as both mm size
        // and DN.
        if(dn.Success){int value=(int)decimal.Parse(dn.Groups["value"].Value,CultureInfo.InvariantCulture);return(dn.Value,$"DN{value}",value,null,value);}
        var inch=InchRegex().Match(text);
        // For inches, SizeMm holds the nominal DN, not a converted length: "1-1/2 inch" gives "1.5
        // IN", 40 and 1.5.
        if(inch.Success){decimal parsed=Fraction(inch.Groups["value"].Value);int? nominal=NominalDn(parsed);return(inch.Value,$"{parsed:0.###} IN",nominal,parsed,nominal);}
        var mm=MmRegex().Match(text);
        // A bare mm value counts as DN only if it is in the nominal list: "110 mm" gives DN 110,
        // while "90 mm" gives none.
        if(mm.Success){decimal value=decimal.Parse(mm.Groups["value"].Value,CultureInfo.InvariantCulture);return(mm.Value,$"{value:0.###} MM",value,null,IsNominalPipeSize(value)?(int)value:null);}
        var diameter=DiameterRegex().Match(text);
        if(diameter.Success){decimal value=decimal.Parse(diameter.Groups["value"].Value,CultureInfo.InvariantCulture);return(diameter.Value,$"{value:0.###} MM",value,null,IsNominalPipeSize(value)?(int)value:null);}
        return(string.Empty,string.Empty,null,null,null);
    }

    static string ParseDimensions(string text)
    {
        var item=DimensionsRegex().Match(text);
        // Both sides are canonicalized and joined with "X": "600.0 x 300 mm" gives "600X300MM".
        return item.Success?Canonical(item.Groups["a"].Value)+"X"+Canonical(item.Groups["b"].Value)+"MM":string.Empty;
    }

    static (int?,decimal?,string) ParseCable(string text)
    {
        var item=CableRegex().Match(text);
        if(!item.Success)return(null,null,string.Empty);
        int cores=int.Parse(item.Groups["cores"].Value,CultureInfo.InvariantCulture);
        decimal section=decimal.Parse(item.Groups["section"].Value,CultureInfo.InvariantCulture);
        var extra=CableExtraRegex().Match(text);
        // An extra conductor group after "+" is appended with its section as written: "4c x 16 mm2
        // + 1 x 10" gives "4X16+1X10MM2".
        string composition=extra.Success?$"{cores}X{section:0.###}+{extra.Groups["cores"].Value}X{extra.Groups["section"].Value}MM2":$"{cores}X{section:0.###}MM2";
        return(cores,section,composition);
    }

    static IReadOnlyList<string> BuildSearchTokens(string core,IReadOnlyList<MepAliasMatch> aliases,params string[] structured)
    {
        // Single-character words are dropped here and in every later source, and the set removes
        // duplicates.
        HashSet<string> tokens=core.Split(' ',StringSplitOptions.RemoveEmptyEntries).Where(token=>token.Length>1).ToHashSet(StringComparer.Ordinal);
        foreach(var match in aliases)
        {
            // The alias canonical is added whole, underscores included, alongside its split
            // expansion words.
            tokens.Add(match.Canonical);
            foreach(string token in MepEngineeringAliasResolver.ExpansionTokens(match.Canonical).SelectMany(value=>value.Split(' ',StringSplitOptions.RemoveEmptyEntries))) if(token.Length>1)tokens.Add(token);
        }
        foreach(string value in structured.Where(value=>!string.IsNullOrWhiteSpace(value))) foreach(string token in MepDescriptionNormalizer.Normalize(value).Split(' ',StringSplitOptions.RemoveEmptyEntries)) if(token.Length>1)tokens.Add(token);
        // Ordinal sorting makes the token order deterministic for the same input.
        return tokens.OrderBy(token=>token,StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Only the listed families map to a category; any family containing VALVE maps to VALVE, and
    /// all others map to empty.
    /// </summary>
    static string InferCategory(string family)=>family=="PIPE"?"PIPING":family is "ELBOW" or "TEE" or "REDUCER" or "COUPLING"?"FITTING":family=="CABLE"?"ELECTRICAL":family.Contains("VALVE",StringComparison.Ordinal)?"VALVE":string.Empty;
    /// <summary>
    /// The first hit wins in the order shown, so an alias for PPR beats a copper mention. The cu
    /// and al word checks are case-sensitive, unlike Has.
    /// </summary>
    static string InferMaterial(IReadOnlySet<string> aliases,string text)=>aliases.Contains("ppr")?"PPR":aliases.Contains("upvc")?"UPVC":aliases.Contains("hdpe")?"HDPE":aliases.Contains("copper") || text.Contains("copper",StringComparison.Ordinal) || Regex.IsMatch(text,@"\bcu\b")?"COPPER":aliases.Contains("galvanized_steel")?"GALVANIZED_STEEL":aliases.Contains("black_steel")?"BLACK_STEEL":Regex.IsMatch(text,@"\b(?:al|aluminum|aluminium)\b")?"ALUMINUM":string.Empty;
    /// <summary>
    /// Electrical categories win first; after that, keyword groups are tested in order by
    /// case-insensitive substring, so the first group with any hit decides.
    /// </summary>
    static string InferSystem(string text,string family,string category)=>category=="ELECTRICAL"||category=="PANEL"||category=="BREAKER"?"ELECTRICAL":Has(text,"fire alarm","cctv","access control","data","telephone","bms")?"LOW_CURRENT":Has(text,"chilled water","hvac","air","fcu","ahu","duct","grille","diffuser")?"HVAC":Has(text,"fire fighting","sprinkler","hydrant","hose reel")?"FIRE_FIGHTING":Has(text,"drain","sewage","soil","waste","صرف")?"DRAINAGE":family.Length>0&&Has(text,"water","مياه","تغذيه")?"WATER_SUPPLY":string.Empty;
    /// <summary>
    /// Alias canonicals for supply and return grilles count the same as the English or Arabic
    /// phrases; earlier services win.
    /// </summary>
    static string InferService(string text,IReadOnlyList<MepAliasMatch> aliases)=>aliases.Any(match=>match.Canonical=="supply_air_grille")||Has(text,"supply air","هواء تغذيه")?"SUPPLY_AIR":aliases.Any(match=>match.Canonical=="return_air_grille")||Has(text,"return air","هواء راجع")?"RETURN_AIR":Has(text,"fresh air","هواء نقي")?"FRESH_AIR":Has(text,"exhaust","طرد")?"EXHAUST_AIR":Has(text,"cold water","مياه بارده","تغذيه مياه")?"COLD_WATER":Has(text,"hot water","مياه ساخنه")?"HOT_WATER":string.Empty;
    static string InferConnection(string text)=>Has(text,"flanged","flange","فلانشه")?"FLANGED":Has(text,"threaded","screwed","قلاووظ")?"THREADED":Has(text,"grooved","جروف")?"GROOVED":string.Empty;
    static string InferInstallation(string text)=>Has(text,"concealed","مخفي")?"CONCEALED":Has(text,"surface","ظاهر")?"SURFACE":string.Empty;
    /// <summary>
    /// True when any value occurs anywhere in text, ignoring case.
    /// </summary>
    static bool Has(string text,params string[] values)=>values.Any(value=>text.Contains(value,StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// A failed match has an empty Value, so a missing field becomes an empty string.
    /// </summary>
    static string Find(Regex regex,string text)=>regex.Match(text).Value;
    static decimal? Number(Regex regex,string text)=>Number(regex.Match(text));
    /// <summary>
    /// All numeric groups are parsed with the invariant culture, so "1.5" reads the same under any
    /// locale.
    /// </summary>
    static decimal? Number(Match match)=>match.Success?decimal.Parse(match.Groups["value"].Value,CultureInfo.InvariantCulture):null;
    static int? Int(Regex regex,string text){var match=regex.Match(text);return match.Success?int.Parse(match.Groups["value"].Value,CultureInfo.InvariantCulture):null;}
    /// <summary>
    /// Strips trailing zeros: "16.50" gives "16.5" and "600.000" gives "600".
    /// </summary>
    static string Canonical(string value)=>decimal.Parse(value,CultureInfo.InvariantCulture).ToString("0.###",CultureInfo.InvariantCulture);
    static decimal Fraction(string value)
    {
        // Hyphens become spaces so "1-1/2" and "1 1/2" split alike.
        string text=value.Replace('-',' ').Trim();
        if(!text.Contains('/'))return decimal.Parse(text,CultureInfo.InvariantCulture);
        string[] parts=text.Split(' ',StringSplitOptions.RemoveEmptyEntries);string[] fraction=parts[^1].Split('/');
        decimal parsed=decimal.Parse(fraction[0],CultureInfo.InvariantCulture)/decimal.Parse(fraction[1],CultureInfo.InvariantCulture);
        // "1 1/2" splits into "1" and "1/2", giving 1 + 0.5 = 1.5; a lone "3/4" gives 0.75.
        return parts.Length>1?decimal.Parse(parts[0],CultureInfo.InvariantCulture)+parsed:parsed;
    }
    /// <summary>
    /// Decimal equality ignores scale, so 1.50 matches the 1.5 case; unlisted sizes such as 0.375
    /// give null.
    /// </summary>
    static int? NominalDn(decimal inch)=>inch switch{0.5m=>15,0.75m=>20,1m=>25,1.25m=>32,1.5m=>40,2m=>50,2.5m=>65,3m=>80,4m=>100,5m=>125,6m=>150,8m=>200,10m=>250,12m=>300,_=>null};
    /// <summary>
    /// 110 is accepted here even though no inch size maps to it.
    /// </summary>
    static bool IsNominalPipeSize(decimal value)=>new decimal[]{15,20,25,32,40,50,65,80,100,110,125,150,200,250,300}.Contains(value);

    /// <summary>
    /// A bare "d" prefix also matches, so "d 110" is read as DN110.
    /// </summary>
    [GeneratedRegex(@"\b(?:dn|d)\s*(?<value>\d+(?:\.\d+)?)\b",RegexOptions.IgnoreCase)] private static partial Regex DnRegex();
    /// <summary>
    /// The plain-decimal branch is tried first; on "1-1/2 inch" it fails at the hyphen, and the
    /// mixed-fraction branch then matches.
    /// </summary>
    [GeneratedRegex(@"(?<value>\d+(?:\.\d+)?|\d+[- ]\d+/\d+|\d+/\d+)\s*(?:inch|"")",RegexOptions.IgnoreCase)] private static partial Regex InchRegex();
    /// <summary>
    /// The lookbehind keeps the second number of "2x16mm" from being read alone.
    /// </summary>
    [GeneratedRegex(@"(?<![x\d])(?<value>\d+(?:\.\d+)?)\s*mm\b",RegexOptions.IgnoreCase)] private static partial Regex MmRegex();
    [GeneratedRegex(@"\bd\s*(?<value>\d+(?:\.\d+)?)\b",RegexOptions.IgnoreCase)] private static partial Regex DiameterRegex();
    [GeneratedRegex(@"(?<a>\d+(?:\.\d+)?)\s*x\s*(?<b>\d+(?:\.\d+)?)(?:\s*mm)?\b",RegexOptions.IgnoreCase)] private static partial Regex DimensionsRegex();
    /// <summary>
    /// The conditional group makes the unit optional after a core marker such as "4c x 16" but
    /// requires mm2 or sq mm after a bare "4 x 16".
    /// </summary>
    [GeneratedRegex(@"\b(?<cores>\d+)\s*(?<core>c|core|cores)?\s*x\s*(?<section>\d+(?:\.\d+)?)\s*(?(core)(?:mm2|sq\s*mm)?|(?:mm2|sq\s*mm))\b",RegexOptions.IgnoreCase)] private static partial Regex CableRegex();
    [GeneratedRegex(@"\+\s*(?<cores>\d+)\s*x\s*(?<section>\d+(?:\.\d+)?)",RegexOptions.IgnoreCase)] private static partial Regex CableExtraRegex();
    [GeneratedRegex(@"\bpn\s*\d+(?:\.\d+)?\b",RegexOptions.IgnoreCase)] private static partial Regex PnRegex();
    [GeneratedRegex(@"\b(?:sch|schedule)\s*\d+(?:\.\d+)?\b",RegexOptions.IgnoreCase)] private static partial Regex ScheduleRegex();
    [GeneratedRegex(@"(?<value>\d+(?:\.\d+)?)\s*cfm\b",RegexOptions.IgnoreCase)] private static partial Regex AirflowRegex();
    [GeneratedRegex(@"(?<value>\d+(?:\.\d+)?)\s*(?<unit>kw|hp|kva|mva)\b",RegexOptions.IgnoreCase)] private static partial Regex PowerRegex();
    [GeneratedRegex(@"(?<value>\d+(?:\.\d+)?)\s*(?<unit>tr|lps|l/s|m3/h)\b",RegexOptions.IgnoreCase)] private static partial Regex CapacityRegex();
    [GeneratedRegex(@"(?<value>\d+(?:\.\d+)?)\s*(?<unit>kv|v|volt)\b",RegexOptions.IgnoreCase)] private static partial Regex VoltageRegex();
    /// <summary>
    /// Only 1 or 3 phases are recognized.
    /// </summary>
    [GeneratedRegex(@"\b(?<value>[13])\s*(?:ph|phase)\b",RegexOptions.IgnoreCase)] private static partial Regex PhaseRegex();
    [GeneratedRegex(@"\b(?<value>\d+)\s*(?:pole|poles)\b",RegexOptions.IgnoreCase)] private static partial Regex PolesRegex();
    /// <summary>
    /// Captures the standard prefix and one following run of letters, digits or hyphens: "bs 1387"
    /// gives "BS 1387".
    /// </summary>
    [GeneratedRegex(@"\b(?:iec|bs|en|nfpa|ul)\s*[-:]?\s*[a-z0-9-]*",RegexOptions.IgnoreCase)] private static partial Regex StandardRegex();
}

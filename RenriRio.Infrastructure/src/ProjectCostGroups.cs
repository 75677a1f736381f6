/*
 * Splits base-tender MEP BOQ items into cost groups keyed by discipline and a label built from
 * where each quantity came from. Create makes a share for each counted source occurrence, or for
 * the item itself when it has no occurrences. Evidence infers a share's building, zone, package,
 * source name and contract from folder names, sheet, hierarchy and explicit fields. Repeated
 * source rows are counted once, and a row claimed by two items aborts the run. Shares that have
 * the same discipline and normalized label form one group, with quantities summed per owner.
 */
using RenriRio.Core.Domain; using RenriRio.Core.UseCases;
using System.Text.RegularExpressions; namespace RenriRio.Infrastructure.Export.IndustrialQs;
internal static class ProjectCostGroups
{
    static readonly Regex Physical=new(@"(?<![\p{L}\d])(?:buildings?|bldg|villas?|towers?|blocks?|clusters?|facilit(?:y|ies)|hospitals?|hotels?|malls?|schools?|factories|factory|محطة|مبنى|مبني|مبان[يى]|فيلا|فيلات|برج|بلوك|مدرسة|مستشفى|مصنع|فندق|مول)(?![\p{L}])",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    static readonly Regex Zone=new(@"(?<![\p{L}\d])(?:zone|sector|منطقة|قطاع)(?![\p{L}])",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    static readonly Regex Package=new(@"(?<![\p{L}\d])(?:packages?|pkg|phase|lot|infrastructure|external\s+works|site\s+services|fit[\s-]?out|basement\s+services|حزمة|حزمه|مرحلة|المرحلة|البنية التحتية|الأعمال الخارجية|اعمال خارجية)(?![\p{L}])",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches names built only from generic BOQ words, each optionally led by a number, such as
    /// "01 MEP BOQ". Useful drops such names.
    /// </summary>
    static readonly Regex Generic=new(@"^(?:(?:\d+[\s._-]*)?(?:BOQs?|bill of quantities|general|mechanical|electrical|MEP|combined|engineering|works|tender|sheet\s*\d*|unknown|all buildings|unclassified|ميكانيكا|كهرباء|جدول الكميات|عام)[\s._-]*)+$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    /// <summary>
    /// Strips a trailing trade word and an optional BOQ, so "Villa 3 - HVAC BOQ" becomes "Villa 3".
    /// </summary>
    static readonly Regex TradeSuffix=new(@"[\s_-]+(?:hvac|plumbing|fire[\s-]?(?:fighting|protection)|electrical|mechanical|MEP|BOQs?|تكييف|كهرباء|ميكانيكا|أعمال صحية)(?:[\s_-]+BOQs?)?$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    /// <summary>
    /// Each entry is a pattern, an English label and an Arabic label. SystemGroup takes the first
    /// match in array order, so text naming both sprinklers and drainage becomes Firefighting.
    /// </summary>
    static readonly (string P,string E,string A)[] Mechanical={(@"hvac|air condition|ventilat|chilled water|تكييف|تهوية","HVAC","التكييف والتهوية"),(@"fire\s*(?:fight|protect|suppress)|sprinkler|إطفاء|اطفاء|مكافحة الحريق","Firefighting","مكافحة الحريق"),(@"plumb|sanitary|drain|domestic water|cold water|hot water|sewer|صرف|تغذية مياه|صحي","Plumbing","الأعمال الصحية"),(@"\bgas\b|غاز","Gas Systems","أنظمة الغاز"),(@"mechanical equipment|معدات ميكانيكية","Mechanical Equipment","المعدات الميكانيكية")};
    static readonly (string P,string E,string A)[] Electrical={(@"fire\s*alarm|انذار حريق|إنذار الحريق","Fire Alarm","إنذار الحريق"),(@"earth|grounding|lightning|تأريض|صواعق","Earthing and Lightning Protection","التأريض والحماية من الصواعق"),(@"lighting|إنارة|انارة|إضاءة","Lighting","الإنارة"),(@"\belv\b|low current|telecom|security|data network|تيار خفيف","ELV","التيار الخفيف"),(@"power|distribution|switchgear|transformer|كابلات قوى|توزيع","Power","القوى الكهربائية")};
    /// <summary>
    /// Returns an empty string when no argument survives Useful, including when all are null.
    /// </summary>
    internal static string FirstUseful(params string?[] values)=>values.Select(Useful).FirstOrDefault(s=>s.Length>0)??"";
    /// <summary>
    /// Drops empty parts and a building equal to its zone, ignoring case. For example, zone "Zone
    /// 1" and building "Villa 3" give "Zone 1 / Villa 3".
    /// </summary>
    static string Place(Context c)=>string.Join(" / ",new[]{c.Zone,c.Building}.Where(x=>x.Length>0).Distinct(StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// Quantity is the sum of one owner's shares in a group. MissingQuantity is set if any share is
    /// unresolved, and FromOwner only if every share came from the item itself.
    /// </summary>
    internal sealed record Allocation(BoqItem Owner,decimal Quantity,bool MissingQuantity,bool FromOwner);
    internal sealed record Group(MepDiscipline Discipline,string Label,IReadOnlyList<Allocation> Allocations);
    static string Clean(string? s)=>Regex.Replace((s??"").Trim(),@"\s+"," ");
    /// <summary>
    /// Runs of spaces, underscores and dashes fold to one space, so "villa_3" and "Villa - 3" both
    /// give "VILLA 3".
    /// </summary>
    static string Key(string s)=>Regex.Replace(s.Normalize().ToUpperInvariant(),@"[\s_\-–—]+"," ").Trim();
    /// <summary>
    /// Rejects blank, generic, GUID-shaped or slash-containing text by returning an empty string.
    /// </summary>
    static string Useful(string? s)=>Clean(s) is {Length:>0} t&&!Generic.IsMatch(t)&&!Guid.TryParse(t,out _)&&t.IndexOfAny(['\\','/'])<0?t:"";
    /// <summary>
    /// Explicit source fields win over values inferred from names, and occurrence values win over
    /// the item's own.
    /// </summary>
    static Context Evidence(BoqItem item,SourceOccurrence? source,string root,IReadOnlyDictionary<string,string> contracts)
    {
        var file=source?.SourceFile??item.SourceFile;
        var rel=source?.SourceRelativePath??item.SourceRelativePath; if(string.IsNullOrWhiteSpace(rel)&&Path.IsPathFullyQualified(file)&&Path.IsPathFullyQualified(root))rel=Path.GetRelativePath(root,file);
        // The last segment is the file, so only the folders above it are kept, nearest first.
        var dirs=(rel??"").Replace('\\','/').Split('/',StringSplitOptions.RemoveEmptyEntries);var ancestors=dirs.SkipLast(1).Reverse().Select(Useful).Where(s=>s.Length>0).ToArray();
        var stem=Path.GetFileNameWithoutExtension(file);if(stem.Length==0&&dirs is{Length:>0})stem=Path.GetFileNameWithoutExtension(dirs[^1]);
        var sheet=source?.SourceSheet??item.SourceSheet;var path=source?.OriginalHierarchy??Array.Empty<string>();
        // Candidate order sets precedence: folders, then hierarchy deepest first, then sheet, then
        // file stem without a trailing "BOQ" or "MEP BOQ", then section.
        var candidates=ancestors.Concat(path.Reverse()).Concat([sheet, Regex.Replace(stem,@"(?i)[\s_-]+(?:MEP\s+)?BOQ(?:s)?$",""),source?.SourceSection??""]).Select(Useful).Where(s=>s.Length>0).ToArray();
        string Find(Regex test)=>candidates.FirstOrDefault(x=>test.IsMatch(x))??"";
        // A name that also matches Package, such as "Building Phase 2", is not taken as a
        // building.
        var physical=candidates.FirstOrDefault(x=>Physical.IsMatch(x)&&!Package.IsMatch(x))??"";var building=FirstUseful(source?.Building,TradeSuffix.Replace(physical,""));var zone=FirstUseful(source?.Zone,Find(Zone));
        // This fallback runs only when no building or zone was found. The item's own location is
        // used only if the item has at most one occurrence.
        if(building.Length==0&&zone.Length==0)building=FirstUseful(source?.Location,source?.Area,source?.Floor,item.SourceOccurrences.Count<=1?item.Location:null);
        var package=FirstUseful(source?.Package,Find(Package),Package.IsMatch(item.Section)?item.Section:"",source?.SourceLogicalPackageName,item.LogicalPackageName);
        // If every name is filtered out, the raw stem and sheet are joined so the share still has
        // a source name.
        var sourceName=FirstUseful(stem,sheet,source?.SourceSection,item.Section);if(sourceName.Length==0)sourceName=string.Join(" / ",new[]{stem,sheet}.Where(x=>!string.IsNullOrWhiteSpace(x)));
        return new(building,zone,package,sourceName,contracts.GetValueOrDefault(rel??"")??"");
    }
    /// <summary>
    /// Uses the Mechanical table for mechanical items and the Electrical table for any other
    /// discipline. Returns an empty string when no pattern matches.
    /// </summary>
    static string SystemGroup(BoqItem item,Context context,bool ar)
    {var text=string.Join(" ",item.Engineering?.System,item.System,item.Engineering?.Subsystem,item.Section,context.Source).Replace('_',' ');foreach(var (p,e,a) in item.Discipline==MepDiscipline.Mechanical?Mechanical:Electrical)if(Regex.IsMatch(text,p,RegexOptions.IgnoreCase|RegexOptions.CultureInvariant))return ar?a:e;return "";}
    internal static IReadOnlyList<Group> Create(IEnumerable<BoqItem> owners,string root,bool arabic,CancellationToken token)
    {
        var shares=new List<Share>();var priceKeys=new Dictionary<(string Path,string Sheet,int Row,MepDiscipline Discipline),Guid>();
        var mepOwners=owners.Where(i=>i.IsBaseTenderScope).ToArray();
        var contracts=AdaptivePackageHierarchy.Detect(mepOwners.SelectMany(i=>i.SourceOccurrences.Count==0?(IEnumerable<string>)new[]{i.SourceRelativePath}:i.SourceOccurrences.Select(s=>s.SourceRelativePath)),token);
        foreach(var item in mepOwners){token.ThrowIfCancellationRequested();if(item.SourceOccurrences.Count==0)shares.Add(new(item,Evidence(item,null,root,contracts),item.Quantity,item.HasUnresolvedSourceQuantity,true));
            foreach(var source in item.SourceOccurrences.Where(s=>s.MepQuantityCounted)){
                // Only spreadsheet rows (positive row and no manual addition) are deduplicated.
                // The path and sheet are uppercased and slashes turned to backslashes, so case or
                // separator variants of one row collide.
                if(source.SourceRow>0&&source.ManualAdditionId is null){var file=Path.IsPathFullyQualified(source.SourceFile)||string.IsNullOrEmpty(source.SourceRelativePath)?source.SourceFile:source.SourceRelativePath;var key=(file.Replace('/','\\').ToUpperInvariant(),source.SourceSheet.ToUpperInvariant(),source.SourceRow,item.Discipline);
                    // A row already claimed by the same item is skipped so its quantity is not
                    // counted twice. A row claimed by a different item throws. An empty path
                    // bypasses the check.
                    if(key.Item1.Length>0&&!priceKeys.TryAdd(key,item.Id)){if(priceKeys[key]!=item.Id)throw new InvalidDataException("Conflicting price owners for one source BOQ row.");continue;}}
                shares.Add(new(item,Evidence(item,source,root,contracts),source.Quantity,source.QuantityUnresolved,false));}}
        // When contracts exist, a place is ambiguous if its shares carry two or more distinct
        // contracts. Cost then prefixes the contract, for example "C1 / Villa 3".
        var ambiguous=contracts.Count==0?new HashSet<string>():shares.GroupBy(s=>Key(Place(s.Context))).Where(g=>g.Key.Length>0&&g.Select(s=>s.Context.Contract).Distinct(StringComparer.OrdinalIgnoreCase).Take(2).Count()>1).Select(g=>g.Key).ToHashSet();string Cost(Context c){var p=Place(c);return c.Contract.Length>0&&ambiguous.Contains(Key(p))?c.Contract+" / "+p:p;}string OwnerPlace(Share s)=>Key(Cost(s.Context));string OwnerPackage(Share s)=>Key(Cost(s.Context));
        var locations=shares.Select(OwnerPlace).Where(s=>s.Length>0).Distinct().Take(2).Count();var packagesByPlace=shares.GroupBy(OwnerPackage).ToDictionary(g=>g.Key,g=>g.Select(s=>Key(s.Context.Package)).Where(p=>p.Length>0).Distinct().Take(2).Count());
        // The place is used unless the whole project has a single place, that place holds two or
        // more packages, and this share has a package; then the package splits it. After that,
        // contract, package, system and source name are tried in turn.
        string Label(Share s){var c=s.Context;var cost=Cost(c);if(cost.Length>0&&(locations>1||packagesByPlace[Key(cost)]<2||c.Package.Length==0))return cost;if(cost.Length==0&&c.Contract.Length>0)return c.Contract;if(c.Package.Length>0)return c.Package;var system=SystemGroup(s.Owner,c,arabic);if(system.Length>0)return system;return c.Source.Length>0?c.Source:(arabic?"مصدر غير محدد":"Unspecified source");}
        // Labels are compared in normalized form, so spelling variants merge and the first share's
        // text is shown.
        return shares.Select(s=>(S:s,L:Label(s))).GroupBy(x=>(x.S.Owner.Discipline,L:Key(x.L))).Select(g=>new Group(g.Key.Discipline,g.First().L,g.GroupBy(x=>x.S.Owner.Id).Select(owner=>new Allocation(owner.First().S.Owner,owner.Sum(x=>x.S.Quantity),owner.Any(x=>x.S.Missing),owner.All(x=>x.S.FromOwner))).ToArray())).ToArray();
    }
    /// <summary>
    /// Every field is non-null but may be empty.
    /// </summary>
    private sealed record Context(string Building,string Zone,string Package,string Source,string Contract);
    private sealed record Share(BoqItem Owner,Context Context,decimal Quantity,bool Missing,bool FromOwner);
}

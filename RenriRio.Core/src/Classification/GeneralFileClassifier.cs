/*
 * Sorts general files into categories, first by purpose phrases in content and then in the
 * filename, and otherwise by extension. Assess checks in a fixed order: CV documents, then zip
 * contents, then purpose outside construction context, then an organizable construction
 * assessment, then purpose where construction is not conflicting, and finally extension. Done
 * wraps a category as an assessment, with lower confidence and the Deep flag for extension
 * fallbacks. NeedsDeepReading flags PDFs and generically named images that nothing else has
 * placed.
 */
using System.Text.RegularExpressions;
using RenriRio.Core.Domain;
namespace RenriRio.Core.Classification;
public static class GeneralFileClassifier
{
    public const string Version="general-1";
    /// <summary>
    /// Rules are tried in order and the first match wins; each holds a pipe-separated term list.
    /// </summary>
    static readonly (string,string)[] SemanticRules={("CV and Career Documents","curriculum vitae|resume|cv|cover letter|سيرة ذاتية|السيرة الذاتية"),("Invoices and Receipts","invoice|invoices|receipt|receipts|فاتورة|فواتير|ايصال|ايصالات"),("Quotations and Price Lists","supplier quotation|quotation|quotations|price list|pricelist|عرض سعر|عروض اسعار|قائمة اسعار"),("Catalogues and Datasheets","product catalogue|product catalog|catalogue|catalog|datasheet|data sheet|كتالوج|كتالوجات"),("Contracts and Agreements","personal agreement|rental agreement|tenancy agreement|عقد ايجار"),("Reports","annual report|school report|medical report|تقرير طبي|تقرير دراسي")};
    static readonly (string,string)[] Types={("Documents",".doc .docx .odt .rtf .pages"),("Spreadsheets",".xlsx .xls .xlsm .xlsb .csv .ods .numbers"),("PDF Documents",".pdf"),("Presentations",".ppt .pptx .pps .ppsx .odp .key"),("Images",".jpg .jpeg .png .webp .gif .bmp .tif .tiff .heic .heif .svg .avif .ico"),("Videos",".mp4 .mov .avi .mkv .wmv .webm .m4v .mpeg .mpg"),("Audio",".mp3 .wav .aac .flac .ogg .m4a .wma"),("Compressed Files",".zip .rar .7z .gz .tgz .tar .bz2 .xz"),("Applications and Installers",".exe .msi .msix .appx .msixbundle .appxbundle .apk .dmg .iso"),("CAD and Design Files",".dwg .dxf .dwf .rvt .rfa .ifc .nwd .nwc .skp .blend .psd .ai .eps .stl .step .stp"),("Project Files",".mepx .mpp .xer .sln .slnx .csproj .prproj .aep"),("Text and Notes",".txt .md .log .json .xml .yaml .yml .ini .html .htm .css .js .ts .cs .py .ps1 .bat .cmd .sql"),("Shortcuts",".lnk .url .webloc"),("Archives",".bak .backup .old")};
    /// <summary>
    /// Text and terms are normalized the same way, and the text is padded with spaces. A term
    /// counts only where it sits between spaces, so it matches as whole tokens, not inside longer
    /// words.
    /// </summary>
    static bool ContainsTerm(string text,string terms){
        var body=" "+ConstructionDocumentClassifier.Normalize(text)+" ";
        return terms.Split('|').Any(t=>body.Contains(" "+ConstructionDocumentClassifier.Normalize(t)+" ",StringComparison.Ordinal));
    }
    /// <summary>
    /// Content is checked against all rules before the filename stem. For content only, the bare
    /// "cv" term is dropped from the CV rule, so only a filename can trigger it. A default tuple's
    /// null name falls through to the next check.
    /// </summary>
    public static string SemanticCategory(string name,string content="")
        =>SemanticRules.FirstOrDefault(r=>ContainsTerm(content,r.Item1=="CV and Career Documents"?r.Item2.Replace("|cv|","|",StringComparison.Ordinal):r.Item2)).Item1??
          SemanticRules.FirstOrDefault(r=>ContainsTerm(Path.GetFileNameWithoutExtension(name),r.Item2)).Item1??"";
    public static string TypeCategory(string name){var ext=Path.GetExtension(name).ToLowerInvariant();return Types.FirstOrDefault(r=>r.Item2.Split(' ').Contains(ext,StringComparer.Ordinal)).Item1??"Unclassified";}
    public static bool NeedsDeepReading(string name,ConstructionDocumentAssessment quick)
    {
        // A filename-only purpose match or an organizable construction result means no deeper read
        // is needed.
        if(SemanticCategory(name).Length>0||quick.CanOrganize) return false;
        var ext=Path.GetExtension(name).ToLowerInvariant();
        // && binds tighter than ||, so any PDF qualifies, but images qualify only when their name
        // is generic.
        return ext==".pdf"||(ext is ".png"or".jpg"or".jpeg"or".tif"or".tiff"or".bmp"&&ConstructionDocumentClassifier.IsGenericFile(name));
    }
    public static (ConstructionDocumentAssessment Assessment,bool Handled,bool Deep) Assess(string name,string parent,string content,ConstructionDocumentAssessment construction)
    {
        var ext=Path.GetExtension(name).ToLowerInvariant();
        var semantic=SemanticCategory(name,content);
        // Construction context comes from the filename stem plus the parent folder name.
        var constructionContext=ContainsTerm(Path.GetFileNameWithoutExtension(name)+" "+parent,"mep|boq|tender|construction|mechanical|electrical|hvac|مقايسة|مقايسات|ميكانيكا|كهرباء|انشاءات|مناقصة");
        // CV documents are placed before any construction check, even inside project folders.
        if(semantic=="CV and Career Documents")
            return Done(semantic,false);
        if(ext==".zip")
        {
            // A setup or install .exe/.msi name at the start, or after whitespace or a path
            // separator, marks the zip as an installer.
            if(Regex.IsMatch(content,@"(?i)(?:^|[\s/\\])(?:setup|install|installer)[^\s/\\]*\.(?:exe|msi)\b")) return Done("Applications and Installers",false);
            // "Project Archives" exists only here and is not one of the extension categories.
            if(ContainsTerm(content,"boq|drawings|specifications|tender|mep|مقايسة|مخططات")||Regex.IsMatch(content,@"(?i)\.(?:dwg|dxf|rvt|ifc|mepx)\b")) return Done("Project Archives",false);
        }
        if(semantic.Length>0&&!constructionContext) return Done(semantic,false);
        // An organizable construction assessment is passed through unchanged, with Handled false.
        if(construction.CanOrganize)return(construction,false,false);
        // In construction context, purpose still wins unless the construction assessment is
        // conflicting.
        if(semantic.Length>0&&!construction.Conflicting) return Done(semantic,false);
        return Done(TypeCategory(name),true);
    }
    /// <summary>
    /// Always returns Handled true, and Deep mirrors the fallback flag. Extension fallbacks get
    /// 0.75 confidence and purpose matches 0.88.
    /// </summary>
    internal static (ConstructionDocumentAssessment,bool,bool) Done(string category,bool fallback)=>
        (new(category,"","","",fallback?.75m:.88m,false,false,fallback?"General file type fallback; original name and content retained.":"General document purpose supported by local filename or content.",""),true,fallback);
}

/*
 * Wraps one import preview row as an editable set of business field values and keeps a copy of the
 * values as first read, so each edit can be compared with it. Values come straight from the row
 * when it already has every business field; otherwise CostReadingRules.Structure builds them.
 * Setting a field through the indexer, Restore or Inherit re-runs validation and raises change
 * notifications. Only the indexer tracks edits and raises Edited. ToPreviewRow writes the current
 * values, status, edited fields, field confidence and originals into a copy of the source row.
 */
using System.Text.Json;
using System.ComponentModel;

namespace RenriRio.Core.Classification;

/// <summary>Observable engineer-control model over the immutable original values.</summary>
public sealed class CostReadingRow : INotifyPropertyChanged
{
    private readonly Dictionary<string, string> values;
    private readonly Dictionary<string, string> original;
    /// <summary>
    /// Holds keys whose current value differs from the original. A key leaves the set once its
    /// value is set back to the original.
    /// </summary>
    private readonly HashSet<string> edited = new(StringComparer.OrdinalIgnoreCase);
    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<CostReadingEdit>? Edited;
    public CostReadingRow(Core.Domain.CostImportPreviewRow row, Core.Domain.CostSourceType type, Core.Domain.CommercialDocumentProfile? profile = null)
    {
        Source = row; Type = type;
        // If the row lacks even one business field key, the whole dictionary is rebuilt by
        // Structure. Otherwise the row's values are copied with case-insensitive keys.
        values = CostReadingRules.BusinessFields.All(row.Values.ContainsKey) ? new(row.Values, StringComparer.OrdinalIgnoreCase) : CostReadingRules.Structure(row, profile);
        // The first validation passes null for edited fields, because nothing has been edited yet.
        original = new(values, StringComparer.OrdinalIgnoreCase); Validation = CostReadingRules.Validate(values, type, null);
    }
    public Core.Domain.CostImportPreviewRow Source { get; }
    public Core.Domain.CostSourceType Type { get; set; }
    public CostReadingValidation Validation { get; private set; }
    public IReadOnlyDictionary<string, string> Values => values;
    public IReadOnlyDictionary<string, string> Original => original;
    public IReadOnlySet<string> EditedFields => edited;
    public decimal? CalculatedTotal => CostReadingRules.LineTotal(CostTechnicalNormalizer.ParseDecimal(this["Quantity"]),CostTechnicalNormalizer.ParseDecimal(this["Rate"]));
    public CostReadingStatus Status => Validation.Status;
    public bool CanImport => Status is CostReadingStatus.AutoReady or CostReadingStatus.ManuallyCorrected;
    public string Issues => string.Join("\n", Validation.Issues);
    public string this[string key]
    {
        get => values.GetValueOrDefault(key, "");
        // Setting an unchanged value returns with no events. For example, with original Rate "10",
        // setting "12" adds Rate to edited, and setting "10" again removes it. Validation runs
        // before the notifications, so listeners read the new Status.
        set { if (this[key] == value) return; var old=this[key]; values[key]=value; if(original.GetValueOrDefault(key, "") == value) edited.Remove(key); else edited.Add(key); Validate(); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]")); Edited?.Invoke(this,new(key,old,value)); }
    }
    /// <summary>
    /// Passes the edited set so the rules can judge corrected fields differently from the fields as
    /// first read.
    /// </summary>
    public void Validate(){ PropertyChanged?.Invoke(this,new PropertyChangedEventArgs("CalculatedTotal")); Validation=CostReadingRules.Validate(values,Type,edited); PropertyChanged?.Invoke(this,new PropertyChangedEventArgs("Status")); PropertyChanged?.Invoke(this,new PropertyChangedEventArgs("CanImport")); PropertyChanged?.Invoke(this,new PropertyChangedEventArgs("Issues")); }
    public void Restore(string key)=>this[key]=original.GetValueOrDefault(key, "");
    /// <summary>
    /// Fills only fields the user has not edited. The inherited value is not marked as edited and
    /// raises no Edited event, so a later Restore still returns to the original.
    /// </summary>
    public void Inherit(string key,string value){ if(!edited.Contains(key)){ values[key]=value; Validate(); PropertyChanged?.Invoke(this,new PropertyChangedEventArgs("Item[]")); } }
    public Core.Domain.CostImportPreviewRow ToPreviewRow()
    {
        // Reserved "__" keys are added on top of the values as strings, with collections
        // serialized to JSON. A business field with the same key would be overwritten.
        var data=new Dictionary<string,string>(values, StringComparer.OrdinalIgnoreCase){
            ["__ReadingStatus"]=Status.ToString(),["__EditedFields"]=JsonSerializer.Serialize(edited),
            ["__FieldConfidence"]=JsonSerializer.Serialize(Validation.Fields),
            ["__OriginalBusinessValues"]=JsonSerializer.Serialize(original)};
        // The copy keeps every other member of Source but sets Intelligence to null.
        return Source with {Values=data, Intelligence=null};
    }
}
public sealed record CostReadingEdit(string Field,string Before,string After);

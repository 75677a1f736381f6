/*
 * View-model types for the WPF estimate package list and its row grid.
 * QuantitySurveyPackageSummary wraps a package with a checkbox state and bilingual counts that are
 * computed once. QuantitySurveyDisplayRow is one displayed line, bound to a source
 * QuantitySurveyRow or acting as a group header, and raises change notifications so bindings
 * refresh. User edits leave through the changed and SelectionChanged callbacks, while the owner
 * pushes state back through SetSelected, RefreshSelected and SetGroupCount, which notify without
 * calling those callbacks.
 */
using System.Windows;

namespace RenriRio.Wpf.ViewModels;

/// <summary>Selectable estimate package summary. / ملخص حزمة الحصر القابل للاختيار.</summary>
public sealed class QuantitySurveyPackageSummary(Core.UseCases.QuantitySurveyPackage package, bool selected, Action changed, Func<string,string,string> l) : System.ComponentModel.INotifyPropertyChanged
{
    private bool _selected = selected;
    public string Id { get; } = package.Id;
    public string Name { get; } = package.Name;
    /// <summary>
    /// Counts rows and distinct source files across every row's sources, ignoring case, so "A.dwg"
    /// and "a.DWG" count as one file; l receives the English and Arabic variants.
    /// </summary>
    public string Summary { get; } = l($"{package.Rows.Count:N0} items  |  {package.Rows.SelectMany(r=>r.Sources).Select(s=>s.SourceFile).Distinct(StringComparer.OrdinalIgnoreCase).Count()} files",$"{package.Rows.Count:N0} بند  |  {package.Rows.SelectMany(r=>r.Sources).Select(s=>s.SourceFile).Distinct(StringComparer.OrdinalIgnoreCase).Count()} ملف");
    public string Mechanical { get; } = l($"Mechanical  {package.Rows.Count(r=>r.Discipline==Core.Domain.MepDiscipline.Mechanical):N0}", $"ميكانيكا  {package.Rows.Count(r=>r.Discipline==Core.Domain.MepDiscipline.Mechanical):N0}");
    public string Electrical { get; } = l($"Electrical  {package.Rows.Count(r=>r.Discipline==Core.Domain.MepDiscipline.Electrical):N0}", $"كهرباء  {package.Rows.Count(r=>r.Discipline==Core.Domain.MepDiscipline.Electrical):N0}");
    /// <summary>
    /// The changed callback runs only when the value actually differs, and SetSelected alone
    /// updates and notifies without calling it.
    /// </summary>
    public bool IsSelected { get => _selected; set { if(_selected==value) return; SetSelected(value); changed(); } }
    public void SetSelected(bool value) { _selected=value; PropertyChanged?.Invoke(this,new(nameof(IsSelected))); }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

public sealed record QuantitySurveyManualContext(string PackageId, IReadOnlyList<string> Hierarchy, Core.Domain.MepDiscipline Discipline);

/// <summary>
/// The properties below shadow the positional parameters with private setters so RefreshData can
/// replace them in place.
/// </summary>
public sealed record QuantitySurveyDisplayRow(string Kind, string Code, string Text, string Unit, decimal? Quantity, string Location, Core.UseCases.QuantitySurveyRow? Source, bool IsManual = false, string GroupKey = "", bool IsCollapsed = false, string SourcePackageId = "") : System.ComponentModel.INotifyPropertyChanged
{
    public string Code { get; private set; } = Code;
    public string Text { get; private set; } = Text;
    public string Unit { get; private set; } = Unit;
    public decimal? Quantity { get; private set; } = Quantity;
    public Core.UseCases.QuantitySurveyRow? Source { get; private set; } = Source;
    /// <summary>
    /// Empty unless the source row carries an OriginalQuantity, showing the old and current
    /// quantity.
    /// </summary>
    public string QuantityAudit => Source?.OriginalQuantity is { } oldQuantity ? $"QS override / تجاوز الحصر · {oldQuantity:G29} → {Source.Quantity:G29}" : "";
    public void RefreshData(Core.UseCases.QuantitySurveyRow value)
    {
        Source = value;
        Code = value.Code;
        Text = value.Description;
        Unit = value.Unit;
        Quantity = value.Quantity;
        // QuantityAudit is notified as well because it is derived from Source.
        foreach (var name in new[] { nameof(Source), nameof(Code), nameof(Text), nameof(Unit), nameof(Quantity), nameof(QuantityAudit) })
            PropertyChanged?.Invoke(this, new(name));
    }
    public IReadOnlyList<Core.UseCases.QuantitySurveyRow> GroupItems { get; set; } = [];
    public int GroupSelectedCount { get; private set; }
    /// <summary>
    /// Tri-state header check: 0 selected gives false, all selected gives true, and anything
    /// between gives null, so 3 of 5 is null; an empty group gives false.
    /// </summary>
    public bool? GroupSelected => GroupSelectedCount == 0 ? false : GroupSelectedCount == GroupItems.Count ? true : null;
    public void SetGroupCount(int count) { GroupSelectedCount = count; PropertyChanged?.Invoke(this, new(nameof(GroupSelected))); }
    public string FolderSummary { get; set; } = "";
    public bool FolderEnabled { get; set; }
    public bool CanToggleFolder { get; set; }
    public string FolderAction { get; set; } = "";
    public string VisibilityHint { get; set; } = "";
    /// <summary>
    /// Only rows with a SourcePackageId show the source folder, and they get the smaller left
    /// margin below.
    /// </summary>
    public Visibility SourceFolderVisibility => SourcePackageId.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    public string GroupGlyph => IsCollapsed ? "+" : "−";
    public int RowNumber { get; set; }
    public Thickness OutlineMargin => SourcePackageId.Length > 0 ? new(5, 0, 0, 0) : new(24, 0, 0, 0);
    public Action<Core.UseCases.QuantitySurveyRow, bool>? SelectionChanged { get; set; }
    private bool _itemSelected;
    public bool ItemSelected
    {
        get => _itemSelected;
        set
        {
            if (_itemSelected == value) return;
            _itemSelected = value;
            PropertyChanged?.Invoke(this, new(nameof(ItemSelected)));
            // SelectionChanged is skipped for rows without a Source.
            if (Source is not null) SelectionChanged?.Invoke(Source, value);
        }
    }
    /// <summary>
    /// Matches by the (PackageId, Id) key and, unlike the ItemSelected setter, never calls
    /// SelectionChanged.
    /// </summary>
    public void RefreshSelected(IReadOnlySet<Core.UseCases.QsItemKey> selected)
    {
        var value = Source is not null && selected.Contains(new(Source.PackageId, Source.Id));
        if (_itemSelected == value) return;
        _itemSelected = value;
        PropertyChanged?.Invoke(this, new(nameof(ItemSelected)));
    }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

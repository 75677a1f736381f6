/*
 * Adds a bottom-right drag handle for cells and the step in the analysis editor that links a
 * supplier quotation line to a cost component. OpenQuote builds a verification panel listing the
 * components eligible for the build-up scope, plus the quotation scopes. Its "Use rate" action
 * checks the quotation, the scope match and duplicate use. It then opens a second panel for the
 * quantity per BOQ unit and the other components the quote covers. Confirming that panel writes
 * the updated entry through SetEntry, closes the overlay and re-renders. The adorner calls its
 * callback once a handle drag finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RenriRio.Core.Analysis;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf.Controls;

/// <summary>
/// WPF adorners expose their children through VisualChildrenCount and GetVisualChild, so the thumb
/// is registered here as the single child; without that it would neither render nor receive drags.
/// </summary>
internal sealed class QsFillHandleAdorner : Adorner
{
    private readonly Thumb _handle;

    public QsFillHandleAdorner(UIElement cell, bool arabic, Action complete) : base(cell)
    {
        _handle = new Thumb
        {
            Width = 7,
            Height = 7,
            Cursor = Cursors.Cross,
            Background = new SolidColorBrush(Color.FromRgb(0, 123, 61)),
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(1),
            ToolTip = arabic ? "اسحب لتعبئة الخلايا اليدوية" : "Drag to fill manual cells"
        };
        // The callback runs on DragCompleted rather than on each DragDelta, so a fill happens once
        // per gesture.
        _handle.DragCompleted += (_, _) => complete();
        AddVisualChild(_handle);
        AddLogicalChild(_handle);
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _handle;
    protected override Size MeasureOverride(Size constraint)
    {
        _handle.Measure(new Size(7, 7));
        // Returning the cell's size makes the adorner cover the whole cell, while the thumb itself
        // is measured at only 7x7.
        return AdornedElement.RenderSize;
    }
    protected override Size ArrangeOverride(Size size)
    {
        // Offsetting by 5 lets the 7-pixel handle overhang the corner by 2 pixels; a 100x20 cell
        // places it from (95,15) to (102,22).
        _handle.Arrange(new Rect(size.Width - 5, size.Height - 5, 7, 7));
        return size;
    }
}

internal sealed partial class QsAnalysisEditor : UserControl, IDisposable
{
    private void OpenQuote(RenriRio.Core.Domain.SupplierQuotationRecord quote, RenriRio.Core.Domain.SupplierQuotationLine line)
    {
        StackPanel p = OpenPanel(L("Verify quotation", "تحقق من عرض السعر"));
        p.Children.Add(Text(line.Description, 13, false));
        p.Children.Add(Text($"{quote.QuotationReference} · {quote.SupplierName} · {line.Quantity:N2} {line.Unit} · {quote.Currency} {line.EffectiveNormalizedRate:N2}"));
        CheckBox verified = new() { Content = L("Status, date, currency, quantity and exclusions verified.", "تم التحقق من الحالة والتاريخ والعملة والكمية والمستثنيات."), Margin = new Thickness(0, 6, 0, 0) };
        p.Children.Add(verified);
        ComboBox choice = Combo();
        // Each item's Tag holds the entry Id, which the action later resolves with Single against
        // Mode.Entries.
        foreach (UnitRateCostEntry entry in Mode.Entries.Where(e => UnitRateScopePolicy.Eligible(buildUp.Scope, e)))
        {
            string use = entry.Basis.Display(arabic ? "ar" : "en");
            // Units are compared after normalization and ignoring case. The result only changes
            // the hint text, because the second panel asks for a quantity in every case.
            string matching = string.Equals(CostTechnicalNormalizer.NormalizeUnit(entry.DetailUnit), CostTechnicalNormalizer.NormalizeUnit(line.Unit), StringComparison.OrdinalIgnoreCase)
                ? L("Quantity will be converted.", "سيتم حساب الكمية الإجمالية.")
                : L("Quantity and unit required.", "أدخل الكمية والوحدة.");
            choice.Items.Add(new ComboBoxItem { Content = $"{use} · {entry.Label.Display(arabic ? "ar" : "en")} · {matching}", Tag = entry.Id });
        }
        // With no eligible entries nothing is selected, but the panel still opens and the message
        // below explains why.
        if (choice.Items.Count != 0) choice.SelectedIndex = 0;
        p.Children.Add(choice);
        ComboBox quoteScope = Combo();
        foreach (UnitRateCostScope candidate in Enum.GetValues<UnitRateCostScope>())
            quoteScope.Items.Add(new ComboBoxItem { Content = ScopeLabel(candidate), Tag = candidate });
        // Preselects the first scope; the estimator confirms the scope the quotation actually covers.
        quoteScope.SelectedItem = quoteScope.Items[0];
        p.Children.Add(Text(L("Quotation covers", "يغطي عرض السعر"), 12));
        p.Children.Add(quoteScope);
        PanelActions(p, L("Use rate", "استخدام السعر"), () =>
        {
            // These checks run on each click, not when the panel opens. The date falls back from
            // PriceDate to QuotationDate, and the quote is rejected when both are null. A rate of
            // exactly zero passes.
            if (verified.IsChecked != true
                || !string.Equals(quote.Currency, vm.State.PricingCurrency, StringComparison.OrdinalIgnoreCase)
                || (quote.PriceDate ?? quote.QuotationDate) is null
                || quote.Status is SupplierQuotationStatus.Rejected or SupplierQuotationStatus.Expired or SupplierQuotationStatus.Superseded
                || line.EffectiveNormalizedRate < 0)
            {
                SetMessage(L("Verify quotation status, date, currency and pricing basis.", "راجع حالة العرض وتاريخه وعملته وأساس التسعير."), true);
                return;
            }
            object? selected = choice.SelectedItem;
            if (selected is not ComboBoxItem selectedCost ||
                quoteScope.SelectedItem is not ComboBoxItem { Tag: UnitRateCostScope scope })
            {
                SetMessage(L("Select the component and actual quotation scope.", "حدد المكون ونطاق عرض السعر الفعلي."), true);
                return;
            }
            // Single throws unless exactly one entry has the stored Id.
            UnitRateCostEntry current = Mode.Entries.Single(e => e.Id == (string)selectedCost.Tag);
            // The component's own scope must equal the scope the estimator picked, for example
            // Supply with Supply; Combined does not match Supply.
            if (UnitRateScopePolicy.Scope(current) != scope)
            {
                SetMessage(L("Quotation scope differs from component responsibility. Review the component scope first.", "نطاق العرض مختلف عن مسؤولية المكون. راجع نطاق المكون أولًا."), true);
                return;
            }
            // The GUIDs use the "N" format (32 hex digits, no hyphens). The line's position in
            // quote.Lines tells apart lines that share one RFQ item.
            string quotationKey = $"{quote.Id:N}:{line.RfqItemId:N}:{quote.Lines.IndexOf(line)}";
            // The link is refused only when another eligible, direct entry that has an amount
            // already holds this key, so linking the same component again is allowed.
            if (Mode.Entries.Any(e => e.Id != current.Id && e.QuotationLineKey == quotationKey && e.Direct && e.Amount.HasValue && UnitRateScopePolicy.Eligible(buildUp.Scope, e)))
            {
                SetMessage(L("This quotation line is already assigned to another component.", "سطر عرض السعر مرتبط بالفعل بمكون آخر."), true);
                return;
            }
            StackPanel confirm = OpenPanel(L("Quotation quantity basis", "أساس كمية عرض السعر"));
            confirm.Children.Add(Text(line.Description, 13, false));
            TextBox conversionQty = Field(confirm, L("Quantity per BOQ unit", "الكمية لكل وحدة مقايسة"), "");
            TextBlock confirmError = Text("", 12, false);
            confirm.Children.Add(confirmError);
            confirm.Children.Add(Text(L("Other components fully covered by this quotation (their values remain saved)", "المكونات الأخرى المشمولة بالكامل في العرض (تبقى قيمها محفوظة)"), 12));
            List<(string RowId, CheckBox Covered)> covered = [];
            // Every other entry is offered, not only eligible ones, and each starts ticked if the
            // current entry already lists it as covered.
            foreach (UnitRateCostEntry candidate in Mode.Entries.Where(e => e.Id != current.Id))
            {
                CheckBox c = new CheckBox { Content = candidate.Label.Display(arabic ? "ar" : "en"), IsChecked = current.QuotationCoveredEntries.Contains(candidate.Id), Margin = new Thickness(0, 3, 0, 3) };
                confirm.Children.Add(c);
                covered.Add((candidate.Id, c));
            }
            CheckBox coverageConfirmed = new() { Content = Text(L("I checked inclusions; remaining costs are separate from this quote.", "راجعت المشمولات؛ التكاليف المتبقية مستقلة عن هذا العرض."), 12), Margin = new Thickness(0, 8, 0, 0) };
            confirm.Children.Add(coverageConfirmed);
            PanelActions(confirm, L("Use rate", "استخدام السعر"), () =>
            {
                // A blank quotation unit is rejected here as well, because it becomes the entry's
                // DetailUnit.
                if (!Parse(conversionQty.Text, out decimal quantityPerUnit) || quantityPerUnit <= 0 || string.IsNullOrWhiteSpace(line.Unit) || coverageConfirmed.IsChecked != true)
                {
                    confirmError.Text = L("Enter the actual quantity and confirm quotation inclusions.", "أدخل الكمية الفعلية وأكد مشمولات العرض.");
                    return;
                }
                // Amount is quantity per unit times the normalized rate; for example 2.5 at 40.00
                // gives 100.00. Expression and ZeroReason are cleared so the quoted amount stands
                // alone. The `!` relies on the outer check having already rejected a null date.
                SetEntry(current with
                {
                    Direct = true,
                    Amount = quantityPerUnit * line.EffectiveNormalizedRate,
                    DetailQuantity = quantityPerUnit,
                    DetailRate = line.EffectiveNormalizedRate,
                    DetailUnit = line.Unit,
                    Expression = "",
                    QuotationLineKey = quotationKey,
                    QuotationCoveredEntries = covered.Where(c => c.Covered.IsChecked == true).Select(c => c.RowId).ToList(),
                    Evidence = new AnalysisRateEvidence(
                        $"{quote.QuotationReference} / {quote.OriginalFilePath}",
                        Environment.UserName,
                        (quote.PriceDate ?? quote.QuotationDate)!.Value,
                        quote.Currency, line.Unit, true, quote.SupplierName),
                    ZeroReason = ""
                });
                // The overlay is closed before Render so the grid redraws with the new entry.
                CloseOverlay();
                Render();
                SetMessage(L("Quotation linked to the selected component.", "تم ربط عرض السعر بالمكون المحدد."), false);
            });
        });
        // This runs after the panel has been built and opened, so the user sees the panel together
        // with the error message.
        if (choice.Items.Count == 0)
        {
            SetMessage(L("This quotation line has no compatible analysis component.", "سطر عرض السعر لا يوجد له مكون تحليل مطابق."), true);
            return;
        }
    }

    /// <summary>
    /// Any scope value outside the three listed falls back to "Unspecified".
    /// </summary>
    private string ScopeLabel(UnitRateCostScope scope) => scope switch
    {
        UnitRateCostScope.Supply => L("Supply", "توريد"),
        UnitRateCostScope.Installation => L("Installation", "تركيب"),
        UnitRateCostScope.Combined => L("Combined supply and installation", "توريد وتركيب شامل"),
        _ => L("Unspecified", "غير محدد")
    };
}

using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using Microsoft.Win32;
#if WINDOWS
using Microsoft.Toolkit.Uwp.Notifications;
#endif

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    private async Task UndoBreakdownEditCoreAsync()
    {
        if (_undoBreakdownEdits.Count == 0) return;
        var transaction = _undoBreakdownEdits[^1];
        ApplyBreakdownTransaction(transaction, true);
        try
        {
            if (transaction.Kind is BreakdownEditKind.ValueChanged or BreakdownEditKind.PresentationOrdered) { }
            else await SaveStateAsync();
        }
        catch
        {
            ApplyBreakdownTransaction(transaction, false);
            throw;
        }
        _undoBreakdownEdits.RemoveAt(_undoBreakdownEdits.Count - 1);
        _redoBreakdownEdits.Add(transaction);
        Status = transaction.Kind switch
        {
            BreakdownEditKind.Deleted => "Deleted breakdown rows restored",
            BreakdownEditKind.Combined => "Combined pricing action undone",
            BreakdownEditKind.ValueChanged => "Breakdown value change undone",
            BreakdownEditKind.EngineeringChanged => "Engineer decision undone",
            BreakdownEditKind.DisciplineTransferred => "Discipline transfer undone",
            BreakdownEditKind.AnalysisChanged => "Price Analysis change undone",
            BreakdownEditKind.TenderChanged => "Tender edit undone",
            BreakdownEditKind.PresentationOrdered => "Breakdown order undone",
            _ => "Manual breakdown item removed"
        };
        var affectedCount = transaction.Kind switch
        {
            BreakdownEditKind.ValueChanged => transaction.ValueEdits?.Count ?? 0,
            BreakdownEditKind.DisciplineTransferred => transaction.DisciplineTransfer?.Count ?? 0,
            BreakdownEditKind.Combined => transaction.PricingCombination?.Groups.Sum(group => group.Members.Count) ?? 0,
            BreakdownEditKind.PresentationOrdered => 1,
            _ => transaction.ManualManagement?.AffectedIds.Length ?? transaction.Items.Count
        };
        ProgressDetail = $"Undo completed for {affectedCount:N0} {transaction.Discipline} breakdown change(s). Source BOQs were not changed.";
        RaiseBreakdownHistoryState();
    }
}

internal sealed record ComplexTenderEditSnapshot(
    string FamilyTitle,
    string FamilyScope,
    string Variant,
    string Location,
    TenderFactorValues Factors)
{
    public static ComplexTenderEditSnapshot Capture(BoqItem item) => new(
        item.WorkingFamilyTitle, item.WorkingFamilyScope, item.WorkingVariant, item.Location, TenderFactorValues.Capture(item));

    public void Restore(BoqItem item)
    {
        item.WorkingFamilyTitle = FamilyTitle;
        item.WorkingFamilyScope = FamilyScope;
        item.WorkingVariant = Variant;
        item.Location = Location;
        Factors.Apply(item);
    }
}

internal sealed record TenderSourceEditState(
    string PricingSource,
    decimal Confidence,
    string Type,
    string File,
    string Page,
    string Sheet,
    string Cell,
    string Vendor,
    string Reference,
    string? Supplier)
{
    internal static TenderSourceEditState Capture(BoqItem item) => new(
        item.PricingSource, item.PricingConfidence, item.PriceSourceType, item.PriceSourceDocumentPath,
        item.PriceSourcePage, item.PriceSourceSheet, item.PriceSourceCell, item.PriceSourceVendor,
        item.PriceSourceReference, item.Supplier);

    internal void Restore(BoqItem item)
    {
        item.PricingSource = PricingSource;
        item.PricingConfidence = Confidence;
        item.PriceSourceType = Type;
        item.PriceSourceDocumentPath = File;
        item.PriceSourcePage = Page;
        item.PriceSourceSheet = Sheet;
        item.PriceSourceCell = Cell;
        item.PriceSourceVendor = Vendor;
        item.PriceSourceReference = Reference;
        item.Supplier = Supplier;
    }
}

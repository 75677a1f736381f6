/*
 * Multi-value converters turn the first bound value, a BoqItem, into formatted quantity or amount
 * text, drawing state from the owning workspace control. A failed quantity calculation, signalled
 * by InvalidOperationException, shows a localized review prompt instead of a number, and a
 * non-BoqItem shows an empty string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.Services;
using Microsoft.Win32;
namespace RenriRio.Wpf;
public sealed partial class ComplexBreakdownWorkspaceControl : UserControl
{
 private sealed partial class FolderDisplayConverter:IMultiValueConverter{public object Convert(object[] values,Type targetType,object parameter,CultureInfo culture){var item=values.FirstOrDefault() as BoqItem;if(item==null||item.QsViewportKind!=QsViewportKind.Boq)return "";if(item.HasUnresolvedSourceQuantity)return "";try {decimal q=owner.EffectiveFolderQuantity(item);var format=column is TenderNumericColumn n?n.DisplayFormat:(column.Binding as Binding)?.StringFormat??"N2";var v=amount?q*item.FinalUnitRate:q;return format.Contains('{')?string.Format(culture,format,v):v.ToString(format,culture);}catch(InvalidOperationException){return owner.L("Review allocation","راجع توزيع الكمية");}}public object[] ConvertBack(object value,Type[] targetTypes,object parameter,CultureInfo culture)=>throw new NotSupportedException();}
 /// <summary>
 /// ToString returns Label so a list shows readable text while Id remains available to the
 /// selection logic.
 /// </summary>
 private sealed record SourceChoice(string Id,string Label){public override string ToString()=>Label;}
 /// <summary>
 /// When amount is true the quantity is multiplied by FinalUnitRate; otherwise the bare quantity is
 /// shown.
 /// </summary>
 private sealed class SourceQuantityConverter:IMultiValueConverter{private ComplexBreakdownWorkspaceControl owner;private bool amount;public SourceQuantityConverter(ComplexBreakdownWorkspaceControl owner,bool amount){this.owner=owner;this.amount=amount;}
 /// <summary>
 /// Hidden ids start from the registry; a selected partition also hides every other partition, so
 /// with A, B, C and B selected, A and C are hidden and only B contributes.
 /// </summary>
 public object Convert(object[] values,Type targetType,object parameter,CultureInfo culture){var item=values.FirstOrDefault() as BoqItem;if(item==null)return "";var hidden=SourcePartitionRegistry.HiddenIds(owner._vm.State).ToHashSet(StringComparer.Ordinal);if(owner.selectedSourcePartition!=null)hidden.UnionWith(owner._vm.State.SourcePartitions.Where(p=>p.Id!=owner.selectedSourcePartition).Select(p=>p.Id));try {var q=SourcePartitionRegistry.ExportQuantity(item,hidden);var value=amount?q*item.FinalUnitRate:q;return value.ToString("N2",culture);}catch(InvalidOperationException){return LocalizationService.Ui("Review allocation");}}
 /// <summary>
 /// Conversion is one-way; writing back throws.
 /// </summary>
 public object[] ConvertBack(object value,Type[] types,object parameter,CultureInfo culture)=>throw new NotSupportedException();}
}

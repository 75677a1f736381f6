/*
 * Builds DataGrid text cells that show the normal cell content with a bold red, wrapped list of
 * notes underneath, taken from the row's BoqItem source occurrences. The notes TextBlock binds to
 * the row object through a converter, and a style trigger collapses it whenever the converted text
 * is empty.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf.Controls;

public sealed class SourceNotedTextColumn : DataGridTextColumn
{
    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
    {
        var panel = new StackPanel();
        // The base element keeps the column's usual bound text on top.
        panel.Children.Add(base.GenerateElement(cell, dataItem));
        var notes = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.Firebrick,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(5, 0, 3, 6),
            FontSize = 11
        };
        // A Binding without a Path takes the cell's DataContext, so the converter receives the
        // whole row item.
        notes.SetBinding(TextBlock.TextProperty, new Binding { Converter = NotesConverter.Instance });
        var style = new Style(typeof(TextBlock));
        // An empty string is what the converter returns for non-BoqItem rows or rows with no
        // notes.
        var trigger = new DataTrigger { Binding = new Binding("Text") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) }, Value = "" };
        trigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
        style.Triggers.Add(trigger);
        notes.Style = style;
        panel.Children.Add(notes);
        return panel;
    }

    private sealed class NotesConverter : IValueConverter
    {
        internal static readonly NotesConverter Instance = new();

        /// <summary>
        /// Null SourceNotes count as none, and ordinal Distinct drops identical lines repeated
        /// across occurrences.
        /// </summary>
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
            => value is not BoqItem item ? "" : string.Join("\n", item.SourceOccurrences.SelectMany(source => (source.SourceNotes ?? Array.Empty<SourceItemNote>()).Select(note => $"{note.Text}  [{System.IO.Path.GetFileName(source.SourceFile)} · {source.SourceSheet}!{note.CellReference} · {note.Kind}]")).Distinct(StringComparer.Ordinal));
        /// <summary>
        /// The notes are display-only, so edits are never pushed back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) => System.Windows.Data.Binding.DoNothing;
    }
}

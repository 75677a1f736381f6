/*
 * Nested helper types for the workspace control. They hold copied grid cells, splice a single
 * draft row into an existing collection view, describe row reordering, and draw the reorder drop
 * indicator. One view subscribes to its source's change events and must be disposed to detach that
 * handler.
 */
using RenriRio.Core.Domain;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace RenriRio.Wpf;

public sealed partial class ComplexBreakdownWorkspaceControl : UserControl
{
    /// <summary>
    /// One copied cell: the row item and column it came from, its literal text and, when present,
    /// the manual numeric formula behind it.
    /// </summary>
    internal sealed record CopiedInput(
        BoqItem Item,
        DataGridTextColumn Column,
        string Literal,
        ManualNumericInput? Formula);

    /// <summary>
    /// Cells is a jagged array, one inner array per copied row.
    /// </summary>
    internal sealed record CopiedSelection(
        ComplexBreakdownWorkspaceControl Owner,
        ProjectState Project,
        string Stamp,
        string Text,
        CopiedInput[][] Cells);

    /// <summary>
    /// Shows every source item plus one draft item inserted at a fixed position, so Count is always
    /// one more than the source.
    /// </summary>
    private sealed class StagedManualView : CollectionView, IDisposable
    {
        private readonly CollectionView source;
        private readonly int position;
        private readonly BoqItem draft;

        public StagedManualView(CollectionView source, int position, BoqItem draft)
            : base(Array.Empty<object>())
        {
            this.source = source;
            this.position = position;
            this.draft = draft;
            ((INotifyCollectionChanged)source).CollectionChanged += Changed;
        }

        /// <summary>
        /// Any source change is raised as Reset, since source indexes shift by one past the draft
        /// and would otherwise need remapping.
        /// </summary>
        private void Changed(object? sender, NotifyCollectionChangedEventArgs e) =>
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Reset));

        public override int Count => source.Count + 1;
        public override bool IsEmpty => false;
        public override bool CanFilter => false;
        public override bool CanSort => false;
        public override bool CanGroup => false;

        /// <summary>
        /// With position 2, index 2 returns the draft, index 3 returns source item 2, and index 1
        /// returns source item 1.
        /// </summary>
        public override object GetItemAt(int index) =>
            index == position
                ? draft
                : source.GetItemAt(index > position ? index - 1 : index);

        public override int IndexOf(object? item)
        {
            if (item == draft)
                return position;
            int index = source.IndexOf(item);
            // This is the inverse mapping: with position 2, source index 1 stays 1, source index 2
            // becomes 3, and -1 stays -1.
            return index < 0 ? -1 : index < position ? index : index + 1;
        }

        public override bool Contains(object? item) => IndexOf(item) >= 0;

        protected override IEnumerator GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return GetItemAt(i);
        }

        public override bool MoveCurrentToPosition(int index)
        {
            // Both -1 and Count are accepted as before-first and after-last positions, where the
            // current item is null.
            if (index < -1 || index > Count)
                throw new ArgumentOutOfRangeException(nameof(index));
            object? current = index >= 0 && index < Count ? GetItemAt(index) : null;
            SetCurrent(current, index, Count);
            OnCurrentChanged();
            // Returns false when the position is off the list.
            return current is not null;
        }

        /// <summary>
        /// An unknown item gives IndexOf -1, so currency moves before the first item and the call
        /// returns false.
        /// </summary>
        public override bool MoveCurrentTo(object? item) =>
            MoveCurrentToPosition(IndexOf(item));

        public void Dispose() =>
            ((INotifyCollectionChanged)source).CollectionChanged -= Changed;
    }

    private sealed record OrderSource(
        ComplexBreakdownWorkspaceControl Owner,
        string Family,
        Guid? Item);

    private sealed record OrderTarget(
        string Family,
        Guid? Anchor,
        bool After);

    /// <summary>
    /// Draws a tinted box over the target row, a line at the drop point and a text label above that
    /// line.
    /// </summary>
    private sealed class OrderAdorner : Adorner
    {
        private bool arabic;
        private double y, top, height;
        private string? label;

        public OrderAdorner(UIElement element, bool arabic) : base(element)
        {
            this.arabic = arabic;
        }

        public void Show(double line, double rowTop, double rowHeight, string text)
        {
            y = line;
            top = rowTop;
            height = rowHeight;
            label = text;
            // With hit testing off, mouse input passes through to the adorned element during the
            // drag.
            IsHitTestVisible = false;
            InvalidateVisual();
        }

        public void Hide()
        {
            // Clearing label makes OnRender draw nothing.
            label = null;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (label is null)
                return;
            SolidColorBrush blue = new(Color.FromRgb(0x0f, 0x69, 0xf6));
            dc.DrawRectangle(
                new SolidColorBrush(Color.FromArgb(0x12, 0x0f, 0x69, 0xf6)),
                new Pen(blue, .8),
                new Rect(2, top, Math.Max(0, ActualWidth - 4), height));
            dc.DrawLine(new Pen(blue, 2), new Point(3, y),
                new Point(ActualWidth - 3, y));
            FormattedText text = new(
                label,
                CultureInfo.CurrentUICulture,
                arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                12,
                blue,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // The label sits 24 units above the line, clamped at 0 so it stays inside the top
            // edge.
            double labelY = Math.Max(0, y - 24);
            // For right-to-left the label is right-aligned with a 25-unit margin. With width 300
            // and text width 80, labelX is 195; it never goes below 8.
            double labelX = arabic
                ? Math.Max(8, ActualWidth - text.Width - 25)
                : 8;
            // The white backing is 14 wider than the text and 23 tall, and the text is inset by 7
            // and 3.
            dc.DrawRectangle(Brushes.White, null,
                new Rect(labelX, labelY, text.Width + 14, 23));
            dc.DrawText(text, new Point(labelX + 7, labelY + 3));
        }
    }

    /// <summary>
    /// Each label and basis comes in English and Arabic forms, and Primary defaults to false.
    /// </summary>
    private sealed record Factor(
        string Property,
        string Amount,
        string En,
        string Ar,
        string BasisEn,
        string BasisAr,
        bool Primary = false);

    private sealed partial class FolderDisplayConverter : IMultiValueConverter
    {
        private ComplexBreakdownWorkspaceControl owner;
        private DataGridTextColumn column;
        private bool amount;

        /// <summary>
        /// Stores the owner, the column and the amount flag that the converter's other members use.
        /// </summary>
        public FolderDisplayConverter(
            ComplexBreakdownWorkspaceControl owner,
            DataGridTextColumn column,
            bool amount)
        {
            this.owner = owner;
            this.column = column;
            this.amount = amount;
        }
    }
}

/*
 * Holds small parts of the quotation control: a check for whether a record belongs to the active
 * batch, a handler that reapplies localization when the language changes, and three private
 * records. LiveSheetRow carries one line's id, description, size, unit and quantity.
 * MailTemplateChoice pairs a display label with a built-in and a custom mail template, and
 * StageSurface keeps the WPF elements that make up one stage panel.
 */
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using Controls = System.Windows.Controls;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : UserControl
{
    /// <summary>
    /// Returns true only when the record's batch id equals the id of the batch in _activeBatch, so
    /// records from any other batch are left out.
    /// </summary>
    private bool IsInActiveBatch(RfqRecord r) => r.BatchId == _activeBatch.Id;

    /// <summary>
    /// Dispatcher.Invoke runs ApplyLocalization on this control's UI thread, whatever thread raised
    /// the event, and the raiser waits until it finishes.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e) => Dispatcher.Invoke(ApplyLocalization);
}

public sealed partial class QuotationCenterControl : UserControl
{
    private sealed record LiveSheetRow
    {
        public LiveSheetRow(System.Guid Id, string Description, string Size, string Unit, decimal Quantity)
        {
            this.Id = Id;
            this.Description = Description;
            this.Size = Size;
            this.Unit = Unit;
            this.Quantity = Quantity;
        }
        public System.Guid Id { get; init; }
        public string Description { get; init; }
        public string Size { get; init; }
        public string Unit { get; init; }
        public decimal Quantity { get; init; }
    }
}

public sealed partial class QuotationCenterControl : UserControl
{
    private sealed record MailTemplateChoice
    {
        public MailTemplateChoice(System.Guid Id, string Label, RenriRio.Wpf.Services.RfqMailPresentation.Template Builtin, RenriRio.Core.Procurement.RfqEmailTemplate Custom)
        {
            this.Id = Id;
            this.Label = Label;
            this.Builtin = Builtin;
            this.Custom = Custom;
        }
        public System.Guid Id { get; init; }
        public string Label { get; init; }
        public RenriRio.Wpf.Services.RfqMailPresentation.Template Builtin { get; init; }
        public RenriRio.Core.Procurement.RfqEmailTemplate Custom { get; init; }

        /// <summary>
        /// WPF lists and combo boxes show the label when they fall back to ToString for display.
        /// </summary>
        public override string ToString() => Label;
    }
}

public sealed partial class QuotationCenterControl : UserControl
{
    private sealed partial record StageSurface
    {
        /// <summary>
        /// WPF elements compare by reference, so two surfaces are equal only when they hold the
        /// same element instances.
        /// </summary>
        public StageSurface(System.Windows.Controls.Border Surface, System.Windows.Controls.Grid Layout, System.Windows.Controls.Grid Header, System.Windows.Controls.TextBlock Title, System.Windows.Controls.TextBlock Subtitle, System.Windows.Controls.WrapPanel Actions)
        {
            this.Surface = Surface;
            this.Layout = Layout;
            this.Header = Header;
            this.Title = Title;
            this.Subtitle = Subtitle;
            this.Actions = Actions;
        }
        public System.Windows.Controls.Border Surface { get; init; }
        public System.Windows.Controls.Grid Layout { get; init; }
        public System.Windows.Controls.Grid Header { get; init; }
        public System.Windows.Controls.TextBlock Title { get; init; }
        public System.Windows.Controls.TextBlock Subtitle { get; init; }
        public System.Windows.Controls.WrapPanel Actions { get; init; }
    }
}

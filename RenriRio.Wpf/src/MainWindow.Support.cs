/*
 * Window-level helpers for the main window: ribbon button setup, a localizing converter for work
 * stages, small snapshot records, a title font, a native message hook and a wrapper for discipline
 * context selectors. The members are independent and share state only through window fields such
 * as _contextCaptions, _homeNativeBackground and _nativeCommitRevision.
 */
using RenriRio.Core.Domain;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Binding = System.Windows.Data.Binding;

namespace RenriRio.Wpf;

public partial class MainWindow : Window
{
    internal static void ConfigureRibbonButton(System.Windows.Controls.Button button, string id, EngineeringIconKind icon, double width = 60, string? color = null)
    {
        button.Style = TenderWorkspaceUi.Style("EngineeringRibbonButton");
        // Height NaN lets the button size to its content. The 70-pixel minimum keeps ribbon
        // buttons the same height.
        button.Width = width; button.Height = double.NaN; button.MinWidth = 0; button.MinHeight = 70; button.FontSize = 12; button.FontWeight = FontWeights.Normal; button.Margin = new Thickness(1, 0, 1, 0); button.Padding = new Thickness(3, 4, 3, 4);
        // Clearing the local colour values lets the ribbon style's brushes apply, even to a button
        // that was styled before.
        button.VerticalAlignment = VerticalAlignment.Top; button.ClearValue(System.Windows.Controls.Control.ForegroundProperty); button.ClearValue(System.Windows.Controls.Control.BackgroundProperty); button.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
        // Without a colour, the icon brush falls back to the default hex value.
        BreakdownRibbon.SetIconBrush(button, EngineeringWorkspaceUi.Brush(color ?? "#344454")); BreakdownRibbon.SetIcon(button, icon);
        System.Windows.Automation.AutomationProperties.SetAutomationId(button, $"Ribbon.{id}");
    }

    private sealed class WorkStageUiConverter(LocalizationService localization) : IValueConverter
    {
        /// <summary>
        /// A null value becomes an empty string before translation.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => localization.TranslateVisible(value?.ToString() ?? "");
        /// <summary>
        /// Returning Binding.DoNothing means edits in the target never write back to the source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
    }

    /// <summary>
    /// Holds the page plus the search text, stage and workspace tab index for the mechanical and
    /// electrical sides.
    /// </summary>
    private sealed record NavigationSnapshot(
        AppPage Page,
        string MechanicalSearch,
        string ElectricalSearch,
        WorkStage? MechanicalStage,
        WorkStage? ElectricalStage,
        int MechanicalWorkspaceTab,
        int ElectricalWorkspaceTab);

    private sealed record BreakdownCellEditSnapshot(Guid ItemId, string PropertyName, decimal PreviousValue, decimal PreviousFinalAmount);

    private sealed partial record ImportedRow(BoqItem Item, string ItemNumber, string Description, string Unit, decimal Quantity, decimal FinalRate, decimal Amount, string Section, int Sources, int SourceRow = 0, decimal OriginalRate = 0, decimal OriginalAmount = 0);

    /// <summary>
    /// Resolved once per type: Inter Display first, then Inter, then Segoe UI. Font names are
    /// matched case-insensitively.
    /// </summary>
    private static readonly System.Windows.Media.FontFamily EstimationTitleFont = Fonts.SystemFontFamilies.FirstOrDefault(font => font.Source.Equals("Inter Display", StringComparison.OrdinalIgnoreCase))
        ?? Fonts.SystemFontFamilies.FirstOrDefault(font => font.Source.Equals("Inter", StringComparison.OrdinalIgnoreCase))
        ?? new System.Windows.Media.FontFamily("Segoe UI");

    private nint HandleNativeWindowMessage(nint hwnd, int message, nint w, nint l, ref bool handled)
    {
        // Either of the two message ids queues a home display refresh. The hook always returns 0
        // and leaves handled false, so normal processing continues.
        if (message is 0x007E or 0x031E) QueueNativeHomeDisplayRefresh(); return 0;
    }

    private bool SynchronizeHomeBackgroundVisibility(ref NativeSnapshot snapshot)
    {
        // True only when the snapshot still matches the current background object and commit
        // revision, no backdrop is active, and the home chrome is not on screen.
        return ReferenceEquals(snapshot.background, _homeNativeBackground)
               && snapshot.revision == _nativeCommitRevision
               && !_nativeBackdropActive
               && (_currentPage != AppPage.Home || !_homeChromeActive || !IsVisible || WindowState == WindowState.Minimized);
    }

    private void ConfigureDisciplineContextSelector(Border border, MepDiscipline discipline, string field)
    {
        var child = border.Child;
        // The child is detached first because a WPF element can have only one parent.
        border.Child = null;
        var button = new System.Windows.Controls.Button { Content = child, Style = (Style)FindResource("EngineeringContextButton") };
        // Only a Grid whose first child is a StackPanel with a TextBlock second has its caption
        // registered. Otherwise the button is still built.
        if (child is Grid grid && grid.Children[0] is StackPanel text && text.Children[1] is TextBlock caption)
        {
            BindingOperations.ClearBinding(caption, TextBlock.TextProperty); caption.TextTrimming = TextTrimming.CharacterEllipsis; _contextCaptions.Add((discipline, field, caption));
        }
        System.Windows.Automation.AutomationProperties.SetName(button, field);
        button.Click += (_, _) => ShowDisciplineContext(discipline);
        border.Child = button;
    }
}

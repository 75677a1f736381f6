/*
 * Keeps the main window's engineering grids and account actions in step with the current language
 * and session. Column headers are relabelled from the property each column binds to, and
 * work-stage cells are re-read after a language switch. A cached source-occurrences panel is
 * reused while the language is unchanged, and it holds a per-location breakdown grid created on
 * demand. The account and drawer menus open context menus, run sign-out or device deactivation
 * with the controls disabled meanwhile, show commercial screens, and keep at most one email
 * accounts window open, tracked in a field.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.Classification;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Email;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.Authentication;
using Windows.ApplicationModel.DataTransfer;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using Microsoft.Win32;
using System.Linq;
using System.Runtime.InteropServices;
using Media = System.Windows.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;

namespace RenriRio.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Written from outside the window but read only inside it; null means no value was set.
    /// </summary>
    internal bool? ScanRegisteredRootsOnStartup { private get; set; }

    /// <summary>
    /// Relabels every column of both breakdown grids from the property it binds to, so a language
    /// switch needs no rebuild of the grids.
    /// </summary>
    private void RefreshEngineeringColumnCaptions()
    {
        foreach (var grid in new[] { MechanicalBreakdownGrid, ElectricalBreakdownGrid })
        {
            foreach (var column in grid.Columns)
            {
                // Text columns are identified by their binding path and other column types fall
                // back to SortMemberPath; a column with neither gets a null path and keeps its
                // header.
                var path = (column as DataGridTextColumn)?.Binding is Binding binding
                    ? binding.Path?.Path
                    : column.SortMemberPath;
                if (_complexWorkspaces.ContainsKey(grid)
                    && (path == nameof(BoqItem.EditableFinalUnitRate) || path == nameof(BoqItem.FinalAmount)))
                {
                    // Complex workspaces keep their own captions for these columns.
                    continue;
                }

                // FinalUnitRate and EditableFinalUnitRate share the "Unit Rate" caption; in a
                // complex workspace only the editable one is skipped above, so a FinalUnitRate
                // column there is still relabelled.
                string? caption = path switch
                {
                    nameof(BoqItem.FinalUnitRate) or nameof(BoqItem.EditableFinalUnitRate) => UCaption("Unit Rate", "سعر الوحدة"),
                    nameof(BoqItem.TenderDescription) => UCaption("Description", "الوصف"),
                    nameof(BoqItem.TenderPricingStatus) => UCaption("Status", "الحالة"),
                    nameof(BoqItem.TenderNotes) => UCaption("Notes", "ملاحظات"),
                    nameof(BoqItem.FinalAmount) => UCaption("Total Cost", "التكلفة الإجمالية"),
                    nameof(BoqItem.ScopeAddOnCount) => UCaption("Scope Add-ons", "إضافات النطاق"),
                    nameof(BoqItem.System) => UCaption("System", "النظام"),
                    nameof(BoqItem.WorkStageDisplay) => UCaption("Work Stage", "مرحلة العمل"),
                    nameof(BoqItem.DisplayLocation) => UCaption("Location (Building / Area)", "الموقع (المبنى / المنطقة)"),
                    nameof(BoqItem.Description) => UCaption("Description (Specification)", "الوصف (المواصفات)"),
                    nameof(BoqItem.Quantity) => UCaption("Qty", "الكمية"),
                    nameof(BoqItem.Unit) => UCaption("Unit", "الوحدة"),
                    _ => null
                };
                // A null caption means the path is not in the table, so the existing header is
                // left as it was.
                if (caption is not null)
                {
                    column.Header = caption;
                }
            }
        }

        // Work stage cells are refreshed so their text follows the current language.
        foreach (var grid in new[] { MechanicalBreakdownGrid, ElectricalBreakdownGrid })
        {
            foreach (var text in EnumerateVisualDescendants<TextBlock>(grid))
            {
                // Headers alone do not change cell text, so only TextBlocks bound to
                // WorkStageDisplay are found here.
                if (text.GetBindingExpression(TextBlock.TextProperty)?.ParentBinding.Path?.Path == nameof(BoqItem.WorkStageDisplay))
                {
                    // UpdateTarget re-reads the bound value into the TextBlock even when no change
                    // notification was raised, so the cell picks up the current language.
                    text.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();
                }
            }
        }
    }

    /// <summary>
    /// Returns the occurrences panel for an item, reusing the cached one when it exists and was
    /// built in the same language, because captions and FlowDirection are fixed when the panel is
    /// built.
    /// </summary>
    private UIElement CreateSourceOccurrencesGrid(BoqItem item)
    {
        if (_sourceOccurrencesPanel is not null
            && _sourceOccurrencesGrid is not null
            && _sourceOccurrencesArabic == IsArabic)
        {
            // The title is the first child because it is added before the grid when the panel is
            // built.
            if (_sourceOccurrencesPanel.Children[0] is TextBlock title)
            {
                title.Text = UCaption("Original BOQ occurrences", "مواضع البند في المقايسة الأصلية")
                    + $" ({item.SourceOccurrences.Count})";
            }

            // The same collection instance only needs its view refreshed; a different item's
            // collection replaces ItemsSource.
            if (ReferenceEquals(_sourceOccurrencesGrid.ItemsSource, item.SourceOccurrences))
            {
                _sourceOccurrencesGrid.Items.Refresh();
            }
            else
            {
                _sourceOccurrencesGrid.ItemsSource = item.SourceOccurrences;
            }
            // The location breakdown is updated on the reuse path too, so it shows or hides for
            // the newly selected item.
            UpdateSourceLocationBreakdown(item);
            return _sourceOccurrencesPanel;
        }

        // On a rebuild the old location panel still has the old panel as parent, and WPF throws
        // when an element with a parent is added again, so the references are dropped and a new
        // one is made later.
        _sourceLocationPanel = null;
        _sourceLocationGrid = null;

        var panel = new StackPanel { FlowDirection = _localization.FlowDirection };
        panel.Children.Add(EngineeringWorkspaceUi.Text(
            UCaption("Original BOQ occurrences", "مواضع البند في المقايسة الأصلية")
                + $" ({item.SourceOccurrences.Count})",
            12,
            true,
            "#082B58"));

        // With MaxHeight 170, a 34 header and 35-high rows, about (170 - 34) / 35 ≈ 3.9 rows are
        // visible before the grid scrolls.
        var grid = new DataGrid
        {
            ItemsSource = item.SourceOccurrences,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            EnableRowVirtualization = true,
            EnableColumnVirtualization = true,
            MaxHeight = 170,
            RowHeight = 35,
            ColumnHeaderHeight = 34,
            Margin = new Thickness(0, 8, 0, 8),
            HeadersVisibility = DataGridHeadersVisibility.Column,
            ColumnHeaderStyle = (Style)FindResource("EngineeringTableHeader"),
            FontSize = 11
        };
        VirtualizingPanel.SetIsVirtualizing(grid, true);
        // Recycling mode reuses row containers while scrolling instead of creating new ones.
        VirtualizingPanel.SetVirtualizationMode(grid, VirtualizationMode.Recycling);
        // Each tuple holds the English caption, the Arabic caption, the bound SourceOccurrence
        // property and the column width.
        foreach (var (header, header2, property, width) in new[]
        {
            ("Worksheet", "الورقة", nameof(SourceOccurrence.SourceSheet), 135d),
            ("Row", "الصف", nameof(SourceOccurrence.SourceRow), 50d),
            ("Qty", "الكمية", nameof(SourceOccurrence.Quantity), 75d),
            ("Original unit", "الوحدة الأصلية", nameof(SourceOccurrence.OriginalUnit), 85d),
            ("Source file", "ملف المصدر", nameof(SourceOccurrence.SourceFile), 210d),
            ("Original description", "الوصف الأصلي", nameof(SourceOccurrence.OriginalDescription), 250d),
            ("Original code", "الكود الأصلي", nameof(SourceOccurrence.ItemNumber), 95d),
            ("Building", "المبنى", nameof(SourceOccurrence.Building), 100d),
            ("Floor", "الطابق", nameof(SourceOccurrence.Floor), 90d),
            ("Location", "الموقع", nameof(SourceOccurrence.Location), 145d),
            ("Zone", "المنطقة", nameof(SourceOccurrence.Zone), 95d),
            ("Area", "المساحة / الحيز", nameof(SourceOccurrence.Area), 105d),
            ("Package", "الحزمة", nameof(SourceOccurrence.Package), 100d)
        })
        {
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = UCaption(header, header2),
                Binding = new Binding(property),
                Width = width
            });
        }

        panel.Children.Add(grid);
        // These three fields form the cache key checked at the top; storing IsArabic lets a later
        // call in another language rebuild.
        _sourceOccurrencesGrid = grid;
        _sourceOccurrencesPanel = panel;
        _sourceOccurrencesArabic = IsArabic;
        // Must run after _sourceOccurrencesPanel is assigned, since the breakdown may attach its
        // own panel to it.
        UpdateSourceLocationBreakdown(item);

        return panel;
    }

    /// <summary>
    /// Shows source quantities grouped by location only when there are at least two location rows;
    /// an item with one occurrence skips EngineeringLocationBreakdown.For entirely.
    /// </summary>
    private void UpdateSourceLocationBreakdown(BoqItem item)
    {
        var locations = item.SourceOccurrences.Count > 1
            ? EngineeringLocationBreakdown.For(item)
            : Array.Empty<EngineeringLocationQuantity>();
        // Fewer than two rows, for example two occurrences that come back as one location, would
        // repeat the occurrences grid, so the panel is hidden.
        if (locations.Count < 2)
        {
            // The panel is collapsed and its data cleared rather than removed, so it can be shown
            // again for a later item.
            if (_sourceLocationPanel is not null)
            {
                _sourceLocationPanel.Visibility = Visibility.Collapsed;
            }
            if (_sourceLocationGrid is not null)
            {
                _sourceLocationGrid.ItemsSource = null;
            }
            return;
        }

        // Built once per occurrences panel; a rebuild of that panel resets this to null first.
        if (_sourceLocationPanel is null)
        {
            _sourceLocationPanel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            _sourceLocationPanel.Children.Add(EngineeringWorkspaceUi.Text(UCaption("Source quantities by location", "كميات المصدر حسب الموقع"), 12, true, "#082B58"));
            _sourceLocationGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                EnableRowVirtualization = true,
                EnableColumnVirtualization = true,
                MaxHeight = 140,
                RowHeight = 35,
                ColumnHeaderHeight = 34,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                ColumnHeaderStyle = (Style)FindResource("EngineeringTableHeader"),
                Margin = new Thickness(0, 8, 0, 8)
            };
            // Same layout as the occurrences grid: English caption, Arabic caption, bound
            // property, width.
            foreach (var (header, header2, property, width) in new[]
            {
                ("Location", "الموقع", nameof(EngineeringLocationQuantity.Location), 175d),
                ("Source Qty", "كمية المصدر", nameof(EngineeringLocationQuantity.Quantity), 95d),
                ("Unit", "الوحدة", nameof(EngineeringLocationQuantity.Unit), 65d),
                ("Building", "المبنى", nameof(EngineeringLocationQuantity.Building), 105d),
                ("Floor", "الطابق", nameof(EngineeringLocationQuantity.Floor), 90d),
                ("Zone", "المنطقة", nameof(EngineeringLocationQuantity.Zone), 95d),
                ("Area", "الحيز", nameof(EngineeringLocationQuantity.Area), 95d),
                ("Package", "الحزمة", nameof(EngineeringLocationQuantity.Package), 100d)
            })
            {
                _sourceLocationGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = UCaption(header, header2),
                    Binding = new Binding(property),
                    Width = width
                });
            }

            _sourceLocationPanel.Children.Add(_sourceLocationGrid);
            // The null-forgiving operator relies on callers having set _sourceOccurrencesPanel
            // before this point, as CreateSourceOccurrencesGrid does.
            _sourceOccurrencesPanel!.Children.Add(_sourceLocationPanel);
        }

        // The data is reassigned on every call, so the grid always shows the current item's
        // breakdown.
        _sourceLocationGrid!.ItemsSource = locations;
        _sourceLocationPanel.Visibility = Visibility.Visible;
    }

    // MARK: - Drawer

    private void DrawerMore_Click(object sender, RoutedEventArgs args)
    {
        // Only a Button can act as the placement target, so other senders are ignored.
        if (sender is not Button button)
        {
            return;
        }

        // A new menu is built on each click, so its captions and flow direction follow the current
        // language.
        var menu = new ActionContextMenu { PlacementTarget = button, FlowDirection = _localization.FlowDirection };
        // Each entry pairs the English and Arabic captions with the click handler the menu item
        // runs.
        foreach (var (header, header2, handler) in new (string English, string Arabic, RoutedEventHandler Click)[]
        {
            ("Open MEP knowledge", "فتح المعرفة الهندسية", DrawerKnowledge_Click),
            ("Edit engineering fields", "تعديل الحقول الهندسية", DrawerOverride_Click),
            ("Reset percentages to discipline defaults", "إعادة النسب الافتراضية للتخصص", DrawerResetPercentages_Click)
        })
        {
            var item = new MenuItem { Header = UCaption(header, header2) };
            item.Click += handler;
            menu.Items.Add(item);
        }

        // Opening the menu places it against the button set as PlacementTarget.
        menu.IsOpen = true;
    }

    /// <summary>
    /// Opens the button's own ContextMenu on a normal click, anchored to the button; a button
    /// without one does nothing.
    /// </summary>
    private void AccountMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu is null)
        {
            return;
        }

        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// Disables the account controls while sign-out runs so it cannot start twice, and enables them
    /// again only when an AuthenticationUiException reports failure.
    /// </summary>
    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current is not App app || app.AuthenticationSessions is null)
        {
            return;
        }

        SignOutMenuItem.IsEnabled = false;
        AccountMenuButton.IsEnabled = false;
        AccountButtonText.Text = _localization.Language == AppLanguage.Arabic ? "جارٍ الخروج…" : "Signing out…";
        try
        {
            await app.SignOutAndRestartAsync(this);
        }
        catch (AuthenticationUiException exception)
        {
            // A "network_error" code gets a message that says the user is still signed in; any
            // other code gets a generic retry message.
            var message = exception.PublicCode == "network_error"
                ? (_localization.Language == AppLanguage.Arabic
                    ? "تعذر إلغاء جلسة الخادم. ما زلت مسجّل الدخول؛ تحقق من الاتصال وحاول مرة أخرى."
                    : "The server session could not be revoked. You are still signed in; check your connection and try again.")
                : (_localization.Language == AppLanguage.Arabic
                    ? "تعذر تسجيل الخروج بأمان. حاول مرة أخرى."
                    : "Secure sign out could not be completed. Please try again.");
            ModernDialogWindow.ShowMessage(
                this,
                message,
                _localization.Language == AppLanguage.Arabic ? "تسجيل الخروج" : "Sign out",
                MepDialogTone.Warning,
                AppLanguage.English);
            // The label was changed to "Signing out…" above, so it is put back when the user stays
            // signed in.
            AccountButtonText.Text = _localization.Language == AppLanguage.Arabic ? "الحساب" : "Account";
            SignOutMenuItem.IsEnabled = true;
            AccountMenuButton.IsEnabled = true;
        }
    }

    private async void ProcessingBalance_Click(object sender, RoutedEventArgs e)
    {
        // Both account menu entries go through the same helper and differ only in the requested
        // screen.
        await ShowAccountCommercialScreenAsync(CommercialAccess.CommercialAccessScreen.ProcessingBalance);
    }

    private async void ManageSubscription_Click(object sender, RoutedEventArgs e)
    {
        await ShowAccountCommercialScreenAsync(CommercialAccess.CommercialAccessScreen.ManageSubscription);
    }

    /// <summary>
    /// Refreshes commercial access first so the modal window shows current data, then delivers
    /// earned output if the window asked for it after closing.
    /// </summary>
    private async Task ShowAccountCommercialScreenAsync(CommercialAccess.CommercialAccessScreen requestedScreen)
    {
        await RefreshCommercialAccessAsync();
        // The with expression gives a copy of the presentation context with HasEarnedOutput taken
        // from the view model.
        var context = _commercialAccess.CreatePresentationContext() with { HasEarnedOutput = _viewModel.HasEarnedOutput };
        var commercialScreen = _commercialAccess.AccountScreenFor(requestedScreen);
        var window = new CommercialAccess.CommercialAccessWindow(_localization, _commercialAccess, context, commercialScreen) { Owner = this };
        // ShowDialog blocks until the window closes, so EarnedOutputRequested is read only after
        // the user has finished.
        window.ShowDialog();
        if (window.EarnedOutputRequested)
        {
            await _viewModel.DeliverEarnedOutputAsync();
        }
    }

    /// <summary>
    /// Asks for a destructive confirmation first and does nothing if it is declined, then follows
    /// the same disable, try and restore pattern as sign-out.
    /// </summary>
    private async void DeactivateDevice_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current is not App app || app.AuthenticationSessions is null)
        {
            return;
        }

        // The language is read once so the confirmation, the error message and the titles all use
        // the same one.
        var language = _localization.Language;
        var arabic = language == AppLanguage.Arabic;
        if (!ModernDialogWindow.ShowConfirmation(
            this,
            arabic
                ? "سيتم إلغاء اعتماد هذا الكمبيوتر وإنهاء جميع جلساته. استخدم هذا الإجراء قبل تفعيل كمبيوتر بديل."
                : "This revokes this computer and all of its sessions. Use it before activating a replacement computer.",
            arabic ? "إلغاء اعتماد هذا الجهاز" : "Deactivate this device",
            language,
            destructive: true))
        {
            return;
        }

        // The sign-out item is disabled as well, so the two session actions cannot overlap.
        DeactivateDeviceMenuItem.IsEnabled = false;
        SignOutMenuItem.IsEnabled = false;
        AccountMenuButton.IsEnabled = false;
        try
        {
            await app.DeactivateDeviceAndRestartAsync(this);
        }
        catch (AuthenticationUiException exception)
        {
            var message = exception.PublicCode == "network_error"
                ? (arabic
                    ? "تعذر الوصول إلى الخادم، لذلك لم يتم تغيير اعتماد الجهاز. تحقق من الاتصال وحاول مرة أخرى."
                    : "The server could not be reached, so device authorization was not changed. Check the connection and try again.")
                : (arabic
                    ? "تعذر إلغاء اعتماد هذا الجهاز بأمان. حاول مرة أخرى."
                    : "This device could not be deactivated safely. Please try again.");
            ModernDialogWindow.ShowMessage(this, message, arabic ? "إلغاء اعتماد الجهاز" : "Deactivate device", MepDialogTone.Warning, language);
            DeactivateDeviceMenuItem.IsEnabled = true;
            SignOutMenuItem.IsEnabled = true;
            AccountMenuButton.IsEnabled = true;
        }
    }

    private void EmailAccounts_Click(object sender, RoutedEventArgs e)
    {
        OpenEmailAccounts();
    }

    /// <summary>
    /// Keeps a single email accounts window: a second call only brings the open window to the
    /// front.
    /// </summary>
    internal void OpenEmailAccounts()
    {
        if (emailAccounts is not null)
        {
            emailAccounts.Activate();
            return;
        }

        emailAccounts = new EmailAccountsWindow(
            _localization,
            async () =>
            {
                // Without the reply provider or the settings store, enabling replies cannot
                // proceed, so the callback fails instead of saving a flag it could not honour.
                if (replyProvider is null || applicationSettings is null)
                {
                    throw new InvalidOperationException();
                }

                await replyProvider.EnableReplyReadingAsync(settingsLifetime.Token);
                // The settings are reloaded before the flag is set, so values saved elsewhere
                // since startup are kept instead of being overwritten by the in-memory
                // preferences.
                var updated = applicationSettings.Load() with { SupplierReplies = true };
                applicationSettings.Save(updated);
                // The in-memory preferences are updated too, so the window's flag callback reports
                // true right away.
                preferences = updated;
                WakeReplies();
            },
            () => preferences.SupplierReplies) { Owner = this };
        // Clearing the field on close lets the next call open a new window; replies are woken and
        // the quotation center's connected account is refreshed to pick up changes made in the
        // window.
        emailAccounts.Closed += (_, _) =>
        {
            emailAccounts = null;
            WakeReplies();
            _quotationCenterControl?.RefreshConnectedAccount();
        };
        emailAccounts.Show();
    }
}

/*
 * Builds the selected-items workspace in code and adds it to the procurement columns. The
 * workspace is a five-row grid: a header with actions, four metric cells, filter pickers with a
 * search box, the items DataGrid with an empty-state overlay, and a footer with bulk selection and
 * next-step buttons. Several parts are kept in fields so other members can update them later.
 * Events lead back to ApplyScopeFilters, ApplyActiveScopeDisplay and UpdateSelectedItemsChrome.
 * The method only styles and places the metric text blocks, the filter pickers, the search box,
 * the grid, the empty-state texts and the selection checkboxes, so those fields must already hold
 * instances before it runs.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf
{
	public sealed partial class QuotationCenterControl
    {
        // ===== SELECTED ITEMS WORKSPACE =====
        private void BuildSelectedItemsPanel()
        {
            // The style dictionary is merged first so that the later
            // Resources["QcItemsBlueTemplate"] lookup for the Create RFQ button can find its
            // template in this control's resources.
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri(
                    "/MEP RalviNo;component/Resources/QuotationSelectedItemsStyles.xaml",
                    UriKind.Relative)
            });

            // The layout is kept in _selectedItemsLayout. Children pick their row with
            // Grid.SetRow: header 0, totals 1, filters 2, items grid 3, footer 4.
            var layout = new Grid();
            _selectedItemsLayout = layout;

            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // header
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // RFQ totals
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // filters
            // The only star row holds the items grid border. It takes all height left after the
            // auto-sized header, totals, filters and footer, so the grid grows and shrinks with
            // the panel.
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // footer

            var panel = new Border
            {
                Style = QStyle("QcItemsSurface"),
                Child = layout
            };
            ItemId(panel, "QcSelectedItemsSurface");
            // The same border is recorded in _procurementPanels and placed in _procurementColumns,
            // so that list and the visual container both hold this workspace.
            _procurementPanels.Add(panel);
            _procurementColumns.Children.Add(panel);

            // ===== Header =====
            _selectedItemsHeader = new Grid();
            // The header has a star column for the title block and an auto column for the actions.
            // Both children here sit in row 0 because neither calls Grid.SetRow.
            var headerGrid = _selectedItemsHeader;
            headerGrid.Margin = new Thickness(0, 0, 0, 10);
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });

            headerGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            headerGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });

            var headingPanel = new StackPanel
            {
                Margin = new Thickness(12, 0, 12, 0)
            };

            // The arguments read as English text, Arabic text, font size and a weight flag. The
            // title is 24 with the flag set, and the subtitle is 12 without it.
            _selectedItemsTitle = ItemLabel(
                "Selected RFQ Items",
                "العناصر المختارة لطلب عروض الأسعار",
                24,
                true);

            headingPanel.Children.Add(_selectedItemsTitle);

            _selectedItemsSubtitle = ItemLabel(
                "Review and finalize the items to be included in the RFQ",
                "مراجعة العناصر المحددة وإعدادها للإدراج في طلب عرض الأسعار",
                12,
                false);

            _selectedItemsSubtitle.Margin = new Thickness(0, 3, 0, 0);
            headingPanel.Children.Add(_selectedItemsSubtitle);

            // The title block is wrapped in a border with only a 4-pixel left edge, which draws a
            // blue accent bar beside the heading.
            var accentBorder = new Border
            {
                BorderBrush = ItemBrush("#0061FF"),
                BorderThickness = new Thickness(4, 0, 0, 0),
                Child        = headingPanel
            };
            headerGrid.Children.Add(accentBorder);

            var actions = new WrapPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The click passes a text naming its origin to PrepareActiveRfqAsync. Because the
            // button is built by ItemAsyncButton, the awaited preparation is handed to that helper
            // rather than discarded.
            _createRfqButton = ItemAsyncButton(
                "QcCreateRfq",
                "Create RFQ",
                "إنشاء طلب عرض أسعار",
                EngineeringIconKind.Add,
                async () =>
                {
                    await PrepareActiveRfqAsync(
                        "Items: Create RFQ button click");
                },
                true);

            // The template comes from the dictionary merged above. The colours, size and padding
            // that follow are set locally on this one button after the template is applied.
            _createRfqButton.Template =
                (ControlTemplate)Resources["QcItemsBlueTemplate"];

            _createRfqButton.Background =
                ItemBrush("#0061FF");

            _createRfqButton.Foreground =
                System.Windows.Media.Brushes.White;

            _createRfqButton.BorderBrush =
                ItemBrush("#0061FF");

            _createRfqButton.FontSize = 12;
            _createRfqButton.Padding = new Thickness(12, 7, 12, 7);
            _createRfqButton.MinHeight = 36;
            // Setting Effect to null removes any effect the button carries, so the primary button
            // renders flat.
            _createRfqButton.Effect = null;

            actions.Children.Add(_createRfqButton);

            actions.Children.Add(ItemButton(
                "QcImportItems",
                "Import Items",
                "استيراد العناصر",
                EngineeringIconKind.ImportBoq,
                () => Navigate(QuotationCenterView.Import),
                false));

            actions.Children.Add(ItemAsyncButton(
                "QcExportRfq",
                "Export RFQ",
                "تصدير طلب العرض",
                EngineeringIconKind.ExportPackage,
                ExportBatchAsync,
                false));

            // The variable is declared before it is assigned so the click lambda can capture it
            // and use the button itself as the menu's PlacementTarget. The lambda only runs on a
            // click, which happens after the assignment has completed.
            Button moreButton = null!;
            moreButton = ItemButton(
                "QcItemsMore",
                "More",
                "المزيد",
                EngineeringIconKind.ChevronDown,
                () =>
                {
                    // A new context menu is built on every click and opened below the More button.
                    // Header text for each entry comes from LocalizationService.UiBinding, so it
                    // follows the active UI language.
                    var menu = new ContextMenu
                    {
                        PlacementTarget = moreButton,
                        Placement = PlacementMode.Bottom
                    };
                    foreach (var (label, command) in new (string Label, Action Command)[]
                             {
                                 ("Remove Items", () => _ = RemoveScopeAsync()),
                                 ("Undo Last Change", () => _ = UndoScopeAsync()),
                                 ("Quantities Summary", () => Navigate(QuotationCenterView.QuantityReview))
                             })
                    {
                        var menuItem = new MenuItem();
                        menuItem.SetBinding(
                            HeaderedItemsControl.HeaderProperty,
                            LocalizationService.UiBinding(label));
                        menuItem.Click += (_, _) => command();
                        menu.Items.Add(menuItem);
                    }
                    menu.IsOpen = true;
                },
                false);

            // When ItemButton produced a StackPanel, its first child is moved to the end with an
            // 8-pixel left margin. This puts the chevron after the "More" text instead of before
            // it. The cast expects at least one child that is a FrameworkElement.
            if (moreButton.Content is StackPanel moreContent)
            {
                var moreIcon = (FrameworkElement)moreContent.Children[0];
                moreContent.Children.RemoveAt(0);
                moreIcon.Margin = new Thickness(8, 0, 0, 0);
                moreContent.Children.Add(moreIcon);
            }

            actions.Children.Add(moreButton);
            // The expand control is added last, so it sits at the far right of the wrapped actions
            // row.
            actions.Children.Add(WorkspaceExpandButton("QcExpandSelected"));

            Grid.SetColumn(actions, 1);
            headerGrid.Children.Add(actions);
            layout.Children.Add(headerGrid);

            // ===== RFQ totals =====
            var rfqGrid = new UniformGrid { Columns = 4 };
            _selectedItemsMetricsPanel = rfqGrid;

            var rfqMetrics = new (string Label, string ArabicLabel)[]
            {
                ("Selected Items", "العناصر المحددة"),
                ("Packages", "الحزم"),
                ("Families", "العائلات"),
                ("RFQ Currency", "عملة طلب العرض")
            };

            var rfqIcons = new[]
            {
                EngineeringIconKind.RibbonLayers,
                EngineeringIconKind.Storage,
                EngineeringIconKind.Breakdown,
                EngineeringIconKind.Pricing
            };

            for (var index = 0; index < 4; index++)
            {
                var cellPanel = new DockPanel { Margin = new Thickness(10, 5, 10, 5) };

                var cellIcon = ItemIcon(rfqIcons[index], 26);
                cellIcon.Margin = new Thickness(8, 0, 16, 0);
                DockPanel.SetDock(cellIcon, Dock.Left);
                cellPanel.Children.Add(cellIcon);

                var cellText = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center
                };

                // The value text blocks come from _selectedItemMetrics and are only styled here.
                // They get the ids QcMetric0 to QcMetric3 in loop order, and their numbers are
                // written elsewhere.
                var valueText = _selectedItemMetrics[index];
                valueText.FontSize = 23;
                valueText.FontWeight = System.Windows.FontWeights.SemiBold;
                valueText.Foreground = ItemBrush("#111C38");
                ItemId(valueText, "QcMetric" + index);

                cellText.Children.Add(valueText);

                cellText.Children.Add(ItemLabel(
                    rfqMetrics[index].Label,
                    rfqMetrics[index].ArabicLabel,
                    12,
                    false));

                cellPanel.Children.Add(cellText);

                // The first cell is highlighted. For index 0 the fill is #D6E5FC with no border;
                // for index 1, 2 or 3 the fill is transparent with a 1-pixel left border that acts
                // as a divider.
                rfqGrid.Children.Add(new Border
                {
                    Background = index == 0
                        ? ItemBrush("#D6E5FC")
                        : System.Windows.Media.Brushes.Transparent,
                    CornerRadius = new CornerRadius(7),
                    BorderBrush = ItemBrush("#D2DBE7"),
                    BorderThickness = index == 0
                        ? new Thickness(0)
                        : new Thickness(1, 0, 0, 0),
                    Child = cellPanel,
                    Margin = new Thickness(3),
                    MinHeight = 58
                });
            }

            var rfqPanel = new Border
            {
                Background = ItemBrush("#F5F7FA"),
                CornerRadius = new CornerRadius(10),
                BorderBrush  = ItemBrush("#D4DDE8"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(5),
                Margin  = new Thickness(0, 0, 0, 12)
            };

            rfqPanel.Child = rfqGrid;

            Grid.SetRow(rfqPanel, 1);
            layout.Children.Add(rfqPanel);

            // ===== Filters =====
            var filterRow = new WrapPanel();
            // The filter grid puts the picker row in the star column and the search and reset
            // controls in the auto column, both in row 0.
            var filterGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 12)
            };
            _selectedItemsFilters = filterGrid;
            filterGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            filterGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            filterGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            filterGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            filterGrid.Children.Add(filterRow);

            var filterActions = new WrapPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(filterActions, 1);
            filterGrid.Children.Add(filterActions);

            // filterIds and filterPickers are parallel three-element arrays. Picker i gets id i,
            // for example _packageFilter gets QcPackageFilter. All three share one handler, so any
            // selection change reruns ApplyScopeFilters.
            var filterIds = new[] { "QcDisciplineFilter", "QcPackageFilter", "QcFamilyFilter" };
            var filterPickers = new[] { _disciplineFilter, _packageFilter, _familyFilter };
            SelectionChangedEventHandler filterChanged = (_, _) => ApplyScopeFilters();
            for (var index = 0; index < filterPickers.Length; index++)
            {
                var picker = filterPickers[index];
                picker.Style = QStyle("QuotationSelect");
                picker.Width = 144;
                picker.MinHeight = 36;
                picker.Margin = new Thickness(0, 0, 9, 4);
                ItemId(picker, filterIds[index]);
                filterRow.Children.Add(picker);
                picker.SelectionChanged += filterChanged;
            }

            // Only the discipline picker gets its items here. Because the shared handler is
            // already attached, setting SelectedIndex from -1 to 0 raises SelectionChanged and
            // runs ApplyScopeFilters once during the build.
            _disciplineFilter.ItemsSource = new[] { "All disciplines", "Mechanical", "Electrical" };
            _disciplineFilter.SelectedIndex = 0;

            // The search box is layered in a single-cell grid. A border draws the field, then the
            // transparent text box, then the icon, then the placeholder, with later children drawn
            // on top.
            var searchGrid = new Grid { Width = 264, Height = 36, Margin = new Thickness(0, 0, 8, 4) };
            _scopeSearch.Style = QStyle("QuotationField");
            // The 32-pixel left padding leaves room for the 17-pixel icon placed at a 10-pixel
            // margin. The icon ends near x=27, and typed text starts after it.
            _scopeSearch.Padding = new Thickness(32, 6, 8, 6);
            searchGrid.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(7),
                Background = ItemBrush("#FAFBFE"),
                BorderBrush = ItemBrush("#C7D1E0"),
                BorderThickness = new Thickness(1)
            });
            _scopeSearch.Background = System.Windows.Media.Brushes.Transparent;
            _scopeSearch.BorderThickness = new Thickness(0);
            _scopeSearch.FontSize = 12;
            ItemId(_scopeSearch, "QcItemsSearch");
            searchGrid.Children.Add(_scopeSearch);

            var searchIcon = ItemIcon(EngineeringIconKind.Search, 17);
            searchIcon.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            searchIcon.Margin = new Thickness(10, 0, 0, 0);
            searchIcon.Foreground = ItemBrush("#657992");
            searchGrid.Children.Add(searchIcon);
            var searchPlaceholder = ItemLabel(
                "Search item description or reference…",
                "البحث عن وصف عنصر أو مرجع…",
                11,
                false);
            searchPlaceholder.Foreground = ItemBrush("#6A7991");
            // The 33-pixel margin lines the placeholder up with where typed text begins.
            // IsHitTestVisible false lets clicks on it reach the text box underneath.
            searchPlaceholder.Margin = new Thickness(33, 0, 8, 0);
            searchPlaceholder.TextWrapping = TextWrapping.NoWrap;
            searchPlaceholder.TextTrimming = TextTrimming.CharacterEllipsis;
            searchPlaceholder.IsHitTestVisible = false;
            searchGrid.Children.Add(searchPlaceholder);

            // Every edit reruns the filters and then toggles the placeholder. It stays visible for
            // empty or whitespace-only text, so typing "  " still shows the hint over the spaces.
            _scopeSearch.TextChanged += (_, _) =>
            {
                ApplyScopeFilters();
                searchPlaceholder.Visibility = string.IsNullOrWhiteSpace(_scopeSearch.Text)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            };

            filterActions.Children.Add(searchGrid);

            var resetFilters = ItemButton(
                "QcResetFilters",
                "Reset filters",
                "مسح التصفية",
                EngineeringIconKind.Filter,
                ResetSelectedItemsFilters,
                false);
            // The label passed to ItemButton is replaced by a bare icon in a 40-pixel button. The
            // click still calls ResetSelectedItemsFilters.
            resetFilters.Content = ItemIcon(EngineeringIconKind.Filter, 18);
            resetFilters.Width = 40;
            resetFilters.Margin  = new Thickness(0, 0, 0, 4);
            filterActions.Children.Add(resetFilters);

            Grid.SetRow(filterGrid, 2);
            layout.Children.Add(filterGrid);

            // ===== Grid =====
            _scopeGrid.Style = QStyle("QcItemsGrid");
            // NaN is WPF's automatic size, so the grid drops any fixed height and fills the star
            // row.
            _scopeGrid.Height = double.NaN;
            // Extended selection with full-row units lets users pick several whole rows with Ctrl
            // or Shift. Each change reaches the SelectionChanged handler below.
            _scopeGrid.SelectionMode =
                DataGridSelectionMode.Extended;

            _scopeGrid.SelectionUnit =
                DataGridSelectionUnit.FullRow;

            // Clearing the local FlowDirection lets the grid inherit direction from its container.
            // Individual description cells then set their own direction through a converter.
            _scopeGrid.ClearValue(
                System.Windows.FrameworkElement.FlowDirectionProperty);

            ItemId(_scopeGrid, "QcSelectedItemsGrid");
            // With AlternationCount at int.MaxValue, each row's AlternationIndex equals its
            // position and never wraps. A count of 2 would instead give 0, 1, 0, 1, and the #
            // column would repeat numbers.
            _scopeGrid.AlternationCount = int.MaxValue;
            // The header checkbox and the footer checkbox are both prepared through
            // ConfigureScopeSelection, each with its own id.
            ConfigureScopeSelection(
                _headerSelectVisible,
                "QcSelectVisibleHeader");

            // Each row's checkbox is two-way bound to Included and updates the source on every
            // change. A click therefore writes to the row at once, not when focus leaves the cell.
            var includeFactory =
                new FrameworkElementFactory(typeof(CheckBox));

            includeFactory.SetValue(
                System.Windows.FrameworkElement.StyleProperty,
                QStyle("QcItemsCheck"));

            includeFactory.SetBinding(
                CheckBox.IsCheckedProperty,
                new Binding("Included")
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger =
                        UpdateSourceTrigger.PropertyChanged
                });

            includeFactory.SetBinding(
                AutomationProperties.NameProperty,
                LocalizationService.UiBinding("Include in RFQ"));

            // The header cell is the select-visible checkbox control itself. Sorting is off, since
            // a checkbox state has no order to sort by.
            _scopeGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = _headerSelectVisible,
                CellTemplate =
                    new DataTemplate { VisualTree = includeFactory },
                Width = 36,
                CanUserSort = false
            });

            var orderFactory = new FrameworkElementFactory(typeof(TextBlock));
            orderFactory.SetValue(System.Windows.FrameworkElement.StyleProperty, QStyle("QcItemsCellText"));
            // The parenthesised path reads the attached AlternationIndex from the nearest
            // DataGridRow ancestor. ScopeOrdinalConverter turns it into the shown number, so the
            // number follows the row's position rather than any field of the item.
            orderFactory.SetBinding(
                TextBlock.TextProperty,
                new Binding("(ItemsControl.AlternationIndex)")
                {
                    RelativeSource = new RelativeSource(
                        RelativeSourceMode.FindAncestor,
                        typeof(DataGridRow),
                        1),
                    Converter = new ScopeOrdinalConverter()
                });

            _scopeGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "#",
                CellTemplate =
                    new DataTemplate { VisualTree = orderFactory },
                Width = 34,
                IsReadOnly = true,
                CanUserSort = false
            });

            var itemFactory =
                new FrameworkElementFactory(typeof(TextBlock));

            itemFactory.SetValue(
                System.Windows.FrameworkElement.StyleProperty,
                QStyle("QcItemsCellText"));

            itemFactory.SetValue(
                TextBlock.FontWeightProperty,
                FontWeights.SemiBold);

            itemFactory.SetValue(
                TextBlock.TextWrappingProperty,
                TextWrapping.Wrap);

            // Wrapping is allowed, but the height is capped at 72 so a long description cannot
            // stretch a row without limit. The tooltip, bound to the same Description, shows the
            // full text.
            itemFactory.SetValue(
                System.Windows.FrameworkElement.MaxHeightProperty,
                72.0);

            itemFactory.SetBinding(
                TextBlock.TextProperty,
                new Binding("Description"));

            itemFactory.SetBinding(
                System.Windows.FrameworkElement.ToolTipProperty,
                new Binding("Description"));

            // Each cell's direction is chosen by QuotationTextDirection from its own description
            // text, so the direction can differ from row to row.
            itemFactory.SetBinding(
                System.Windows.FrameworkElement.FlowDirectionProperty,
                new Binding("Description")
                {
                    Converter = QuotationTextDirection.Instance
                });

            // The star width gives the description column all remaining space, with a floor of
            // 220. A template column has no binding to sort by, so SortMemberPath supplies
            // Description for sorting.
            _scopeGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Item / Description",
                CellTemplate =
                    new DataTemplate { VisualTree = itemFactory },
                Width = new DataGridLength(
                    1,
                    DataGridLengthUnitType.Star),
                MinWidth = 220,
                IsReadOnly = true,
                SortMemberPath = "Description"
            });

            // Each text column is read-only and uses the shared cell style. A null format leaves
            // StringFormat unset. Paths go through the row's Line object, for example
            // Line.Quantity.
            void AddScopeTextColumn(string header, string path, double width, string? format)
            {
                var binding = new Binding(path);
                if (format is not null)
                {
                    binding.StringFormat = format;
                }
                _scopeGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = header,
                    Binding = binding,
                    Width = width,
                    IsReadOnly = true,
                    ElementStyle = QStyle("QcItemsCellText")
                });
            }

            AddScopeTextColumn("Unit", "Line.Unit", 84, null);
            // "N2" shows two decimals with group separators, so 1234.5 is displayed as 1,234.50
            // under an English culture.
            AddScopeTextColumn("Qty", "Line.Quantity", 100, "N2");
            AddScopeTextColumn("Package", "Line.Package", 164, null);
            AddScopeTextColumn("Family", "Line.FamilyName", 140, null);

            var actionsFactory =
                new FrameworkElementFactory(typeof(Button));

            actionsFactory.SetValue(System.Windows.FrameworkElement.StyleProperty, QStyle("QcItemsButton"));
            // This button carries the tag value "QcKeepStyle" alongside the shared button style.
            actionsFactory.SetValue(System.Windows.FrameworkElement.TagProperty, "QcKeepStyle");

            actionsFactory.SetValue(
                System.Windows.FrameworkElement.WidthProperty,
                30.0);

            actionsFactory.SetValue(
                System.Windows.FrameworkElement.HeightProperty,
                30.0);

            actionsFactory.SetValue(
                System.Windows.FrameworkElement.MinHeightProperty,
                30.0);

            actionsFactory.SetValue(
                System.Windows.FrameworkElement.VerticalAlignmentProperty,
                System.Windows.VerticalAlignment.Center);

            actionsFactory.SetValue(
                System.Windows.Controls.Control.PaddingProperty,
                new Thickness(2));

            actionsFactory.SetValue(
                Button.ContentProperty,
                "···");

            actionsFactory.SetBinding(
                System.Windows.FrameworkElement.ToolTipProperty,
                LocalizationService.UiBinding(
                    "RFQ item actions"));

            actionsFactory.SetValue(
                AutomationProperties.AutomationIdProperty,
                "QcItemActions");

            // A FrameworkElementFactory cannot take "+=" subscriptions, so the click handler is
            // registered with AddHandler. Every row's button then routes to ScopeActions_Click.
            actionsFactory.AddHandler(
                Button.ClickEvent,
                new RoutedEventHandler(ScopeActions_Click));

            _scopeGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "",
                CellTemplate =
                    new DataTemplate { VisualTree = actionsFactory },
                Width = 42,
                CanUserSort = false
            });

            // The indices follow the order columns were added: 0 include, 1 #, 2 description, 3
            // unit, 4 qty, 5 package, 6 family, 7 actions. Adding or reordering columns shifts
            // which headers get centred.
            foreach (var columnIndex in new[] { 0, 1, 3, 4, 7 })
            {
                // Each header style is based on the grid's current ColumnHeaderStyle, so it must
                // run after the QcItemsGrid style has been applied above. Setting that style later
                // would not update these derived styles.
                var headerStyle = new Style(
                    typeof(DataGridColumnHeader),
                    _scopeGrid.ColumnHeaderStyle);

                headerStyle.Setters.Add(new Setter(
                    System.Windows.Controls.Control.HorizontalContentAlignmentProperty,
                    System.Windows.HorizontalAlignment.Center));

                if (columnIndex == 0)
                {
                    // The checkbox column's header gets zero padding so the header checkbox fits
                    // inside the 36-pixel column.
                    headerStyle.Setters.Add(new Setter(
                        System.Windows.Controls.Control.PaddingProperty,
                        new Thickness(0)));
                }

                _scopeGrid.Columns[columnIndex].HeaderStyle = headerStyle;
            }

            // The range selection is limited to checkboxes whose DataContext is a
            // QuotationScopeRow. It calls ActivateScopeRowsAsync, and any failure is only written
            // to debug output.
            new CheckboxRangeSelection(
                _scopeGrid,
                checkbox => checkbox.DataContext
                    is QuotationScopeRow,
                ActivateScopeRowsAsync,
                ex =>
                {
                    System.Diagnostics.Debug.WriteLine(
                        "[QC] Checkbox range selection failed: "
                        + ex.Message);
                });

            // On every selection change the active-row display is refreshed first and the
            // surrounding chrome second.
            _scopeGrid.SelectionChanged += (_, _) =>
            {
                ApplyActiveScopeDisplay();
                UpdateSelectedItemsChrome();
            };

            // The DataGrid and the empty-state surface share one grid cell, so the guide is drawn
            // over the grid. Its IsHitTestVisible false lets clicks pass through to the rows.
            var centerColumn = new Grid();
            centerColumn.Children.Add(_scopeGrid);

            var guidePanel = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                MaxWidth = 410,
                Margin = new Thickness(20, 45, 20, 15)
            };

            var guideIcon = ItemIcon(EngineeringIconKind.Rfq, 32);
            guideIcon.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            guideIcon.Margin = new Thickness(0, 0, 0, 12);
            guidePanel.Children.Add(guideIcon);

            // The title and detail text blocks are only styled and placed here; their text is set
            // elsewhere.
            _emptyScopeTitle.FontSize = 17;
            _emptyScopeTitle.FontWeight = System.Windows.FontWeights.SemiBold;
            _emptyScopeTitle.TextAlignment = TextAlignment.Center;
            _emptyScopeTitle.TextWrapping = TextWrapping.Wrap;
            _emptyScopeDetail.TextAlignment = TextAlignment.Center;
            _emptyScopeDetail.TextWrapping = TextWrapping.Wrap;
            _emptyScopeDetail.Margin = new Thickness(0, 6, 0, 0);
            _emptyScopeDetail.Foreground = ItemBrush("#52627B");

            guidePanel.Children.Add(_emptyScopeTitle);
            guidePanel.Children.Add(_emptyScopeDetail);

            _emptyScopeSurface = new Border
            {
                Child = guidePanel,
                IsHitTestVisible = false
            };
            centerColumn.Children.Add(_emptyScopeSurface);
            var gridBorder = new Border
            {
                CornerRadius = new CornerRadius(9),
                BorderBrush = ItemBrush("#CDD6E3"),
                BorderThickness = new Thickness(1),
                Child = centerColumn,
                ClipToBounds = true
            };

            Grid.SetRow(gridBorder, 3);
            layout.Children.Add(gridBorder);

            // The footer mirrors the header: the star column holds the select-visible checkbox and
            // caption, and the auto column holds the action buttons, both in row 0.
            var footer = new Grid
            {
                Margin = new Thickness(0, 11, 0, 0)
            };
            _selectedItemsFooter = footer;

            footer.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            footer.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });

            footer.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            footer.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });

            // Footer right side
            var footerActions = new WrapPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            // These footer buttons reach the same RemoveScopeAsync and UndoScopeAsync as the More
            // menu. Here the tasks go to ItemAsyncButton instead of being discarded.
            _scopeRemoveButton = ItemAsyncButton(
                "QcRemoveScope",
                "Remove",
                "إزالة",
                EngineeringIconKind.Delete,
                RemoveScopeAsync,
                false);
            _scopeUndoButton = ItemAsyncButton(
                "QcUndoScope",
                "Undo",
                "تراجع",
                EngineeringIconKind.Undo,
                () => UndoScopeAsync(),
                false);

            footerActions.Children.Add(_scopeRemoveButton);
            footerActions.Children.Add(_scopeUndoButton);

            // The last argument is true here, as on the Create RFQ button, while the other buttons
            // pass false.
            var nextBtn = ItemButton(
                "QcNextVendors",
                "Next: Recommended Vendors",
                "التالي: الموردون المقترحون",
                EngineeringIconKind.Forward,
                () => Navigate(QuotationCenterView.VendorMatch),
                true);

            footerActions.Children.Add(nextBtn);
            Grid.SetColumn(footerActions, 1);
            footer.Children.Add(footerActions);

            // Footer left side
            var footerBulk = new WrapPanel
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // The footer checkbox is configured by the same method as the header one, with its own
            // id.
            ConfigureScopeSelection(_selectVisibleItems, "QcSelectVisibleFooter");

            footerBulk.Children.Add(_selectVisibleItems);

            // The caption is only styled here; its selection text is written elsewhere.
            _selectionCaption.FontSize = 12;
            _selectionCaption.Foreground = ItemBrush("#3C4F6B");
            _selectionCaption.Margin = new Thickness(13, 6, 5, 6);
            footerBulk.Children.Add(_selectionCaption);

            footer.Children.Add(footerBulk);

            Grid.SetRow(footer, 4);
            layout.Children.Add(footer);
        }
    }
}

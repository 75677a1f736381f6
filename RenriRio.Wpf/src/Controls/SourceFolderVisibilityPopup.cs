/*
 * Builds and opens, right away, a light-dismiss popup under a folder element where the user
 * chooses which source locations to exclude. It then passes the excluded ids to an async apply
 * callback that the caller supplies. The first constructor wraps a SourceVisibilityEditor driven
 * by a SourceVisibilitySession. The second builds its own checkbox list over a draft set of
 * excluded ids, with search, a visible count, an allocation-issue tooltip and Apply/Cancel
 * buttons. Both place the popup with the same clamped custom placement and close it when the
 * owning window moves or resizes; on close they drop those handlers and may refocus the anchor. A
 * failed apply keeps the popup open and shows the exception message.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Wpf.Controls;

internal sealed class SourceFolderVisibilityPopup
{
	/// <summary>
	/// Assigned once in each constructor; Close and IsOpen only forward to it.
	/// </summary>
	private readonly Popup popup;
	/// <summary>
	/// The outer card placed inside the popup; each constructor sets it before building the popup.
	/// </summary>
	internal FrameworkElement Card { get; }
	internal bool IsOpen => popup.IsOpen;

	/// <summary>
	/// Setting IsOpen to false raises popup.Closed, which detaches the window handlers and may
	/// return focus to the anchor.
	/// </summary>
	internal void Close() => popup.IsOpen = false;

	/// <summary>
	/// The session is read only when Apply is requested, so any edits made in the editor before
	/// then are what the callback receives.
	/// </summary>
	internal SourceFolderVisibilityPopup(
		FrameworkElement anchor,
		string folderTitle,
		SourceVisibilitySession session,
		bool arabic,
		Func<IReadOnlyList<string>, BreakdownSourceFilters, Task> apply,
		IReadOnlyList<SourceFolderAllocationIssue>? allocationIssues = null,
		bool quantitySurvey = false)
	{
		// Sizing and placement are measured against the window, so an anchor that is not yet in a
		// window cannot be used.
		var window = Window.GetWindow(anchor) ?? throw new InvalidOperationException("The folder is not attached to a window.");
		var surface = window.Content as FrameworkElement ?? window;
		var editor = new SourceVisibilityEditor(folderTitle, session, arabic, allocationIssues, quantitySurvey);
		// Sized from the surface with 20 px left on each side: a 900-wide surface gives min(1110,
		// max(280, 860)) = 860, and a 250-wide one gets the 280 floor. Height works the same way,
		// within 220 to 740.
		Card = new Border
		{
			Child = editor,
			Width = Math.Min(1110, Math.Max(280, surface.ActualWidth - 40)),
			Height = Math.Min(740, Math.Max(220, surface.ActualHeight - 40)),
			Background = new SolidColorBrush(Color.FromRgb(246, 248, 251)),
			BorderBrush = new SolidColorBrush(Color.FromRgb(204, 215, 229)),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(12),
			Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = .17 }
		};
		// The padding leaves room around the card for its drop shadow inside the transparent
		// popup. Left-to-right flow keeps the placement offsets below from being mirrored.
		var content = new Border { Child = Card, Padding = new Thickness(8), FlowDirection = FlowDirection.LeftToRight };
		popup = new Popup
		{
			Child = content,
			PlacementTarget = anchor,
			Placement = PlacementMode.Custom,
			StaysOpen = false,
			AllowsTransparency = true,
			PopupAnimation = PopupAnimation.None,
			FlowDirection = FlowDirection.LeftToRight,
			CustomPopupPlacementCallback = (size, target, offset) =>
			{
				// Offsets are relative to the anchor's top-left, and atAnchor converts surface
				// edges into that frame. The Math.Max keeps the clamp's minimum no greater than
				// its maximum when the popup is wider than the surface, because Math.Clamp throws
				// if min exceeds max. Example: anchor X 700, popup 400 wide, surface 1000 gives x
				// = 0 clamped to at most 1000-700-400-8 = -108, so the popup ends at 992.
				var atAnchor = anchor.TranslatePoint(new Point(), surface);
				var x = Math.Clamp(arabic ? target.Width - size.Width : 0, -atAnchor.X + 8,
					Math.Max(-atAnchor.X + 8, surface.ActualWidth - atAnchor.X - size.Width - 8));
				// Sits 5 px below the anchor unless that would pass the surface bottom minus 8, in
				// which case it moves up, but never above the surface top plus 8.
				var y = Math.Clamp(target.Height + 5, -atAnchor.Y + 8,
					Math.Max(-atAnchor.Y + 8, surface.ActualHeight - atAnchor.Y - size.Height - 8));
				return [new CustomPopupPlacement(new Point(x, y), PopupPrimaryAxis.None)];
			}
		};
		// Cancel closes without calling apply.
		editor.CancelRequested += Close;
		// The editor is marked busy while the callback runs. On failure it is unblocked and shows
		// the message, and the session keeps the user's choices for another try.
		editor.ApplyRequested += async () =>
		{
			editor.SetBusy(true);
			try
			{
				// ToArray hands the callback a snapshot of the excluded ids rather than the live
				// session collection.
				await apply(session.Excluded.ToArray(), session.Filters);
				Close();
			}
			catch (Exception ex)
			{
				editor.SetBusy(false);
				editor.ShowError(ex.Message);
			}
		};
		// Close on any move or resize of the owning window.
		void OwnerMoved(object? sender, EventArgs e) => Close();
		// These subscriptions exist only while the popup is open; the Closed handler removes them.
		window.LocationChanged += OwnerMoved;
		window.SizeChanged += OwnerMoved;
		popup.Closed += (_, _) =>
		{
			window.LocationChanged -= OwnerMoved;
			window.SizeChanged -= OwnerMoved;
			// Focus goes back to the anchor only if the window is still active, so dismissing the
			// popup by switching to another application does not pull focus back.
			if (window.IsActive)
			{
				anchor.Focus();
			}
		};
		// Focus is set on Opened because the editor's elements cannot take focus before the popup
		// is shown.
		popup.Opened += (_, _) => editor.Search.Focus();
		// Opening happens last, after every handler is attached, so the Opened and Closed logic is
		// in place.
		popup.IsOpen = true;
	}

	/// <summary>
	/// The caller's excluded list seeds a local draft; nothing is reported back until Apply
	/// succeeds, and the callback receives only excluded ids.
	/// </summary>
	internal SourceFolderVisibilityPopup(
		FrameworkElement anchor,
		string folderTitle,
		IReadOnlyList<SourceFolderLocation> sources,
		IEnumerable<string> excluded,
		bool hasUntracked,
		bool arabic,
		Func<IReadOnlyList<string>, Task> apply,
		IReadOnlyList<SourceFolderAllocationIssue>? allocationIssues = null)
	{
		var window = Window.GetWindow(anchor) ?? throw new InvalidOperationException("The folder is not attached to a window.");
		// Ordinal set of excluded ids: duplicates in the input collapse, and checkbox clicks edit
		// it directly.
		var draft = excluded.ToHashSet(StringComparer.Ordinal);
		string L(string en, string ar) => arabic ? ar : en;
		Button Button(string title, bool primary) => new()
		{
			Content = title,
			Padding = new Thickness(18, 8, 18, 8),
			Margin = new Thickness(8, 0, 0, 0),
			MinWidth = 85,
			FontSize = 12,
			FontWeight = FontWeights.SemiBold,
			Foreground = primary ? Brushes.White : Brush("#34475C"),
			Background = primary ? Brush("#1664C0") : Brushes.White,
			BorderBrush = primary ? Brush("#1664C0") : Brush("#CED5DE"),
			BorderThickness = new Thickness(1),
			Cursor = Cursors.Hand
		};
		// Five rows: header, search, the star-sized list that takes the remaining height, the
		// note, and the footer.
		var root = new Grid
		{
			Margin = new Thickness(22),
			FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
		};
		foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
		{
			root.RowDefinitions.Add(new() { Height = height });
		}
		var header = new StackPanel();
		header.Children.Add(new TextBlock
		{
			Text = L("Source Folder Visibility", "ظهور مجلدات المصدر"),
			FontSize = 20,
			FontWeight = FontWeights.SemiBold,
			Foreground = Brush("#19324C")
		});
		header.Children.Add(new TextBlock
		{
			Text = folderTitle,
			FontSize = 12,
			FontWeight = FontWeights.SemiBold,
			Foreground = Brush("#54718E"),
			Margin = new Thickness(0, 6, 0, 5),
			TextTrimming = TextTrimming.CharacterEllipsis
		});
		header.Children.Add(new TextBlock
		{
			Text = L("Choose which source locations contribute to this Breakdown folder.", "اختر مواقع المصدر التي تساهم في مجلد تحليل الأسعار هذا."),
			FontSize = 12,
			Foreground = Brush("#637080"),
			TextWrapping = TextWrapping.Wrap
		});
		root.Children.Add(header);
		// The search box appears only when there are more than 7 sources; its wrapper copies this
		// visibility.
		var search = new TextBox
		{
			Margin = new Thickness(0, 16, 0, 12),
			Padding = new Thickness(10, 7, 10, 7),
			FontSize = 12,
			Background = Brushes.White,
			BorderBrush = Brush("#D1D7DE"),
			BorderThickness = new Thickness(1),
			ToolTip = L("Search source locations", "بحث في مواقع المصدر"),
			Visibility = sources.Count > 7 ? Visibility.Visible : Visibility.Collapsed
		};
		AutomationProperties.SetName(search, L("Search source locations", "بحث في مواقع المصدر"));
		var searchSurface = new Grid { Visibility = search.Visibility };
		searchSurface.Children.Add(search);
		// Placeholder overlay in the same grid cell as the box; its margins match the box's margin
		// plus padding and border, and it ignores hit tests so clicks reach the box.
		var searchHint = new TextBlock
		{
			Text = L("Search source locations…", "ابحث في مواقع المصدر…"),
			Foreground = Brush("#758294"),
			FontSize = 12,
			Margin = new Thickness(11, 16, 11, 12),
			VerticalAlignment = VerticalAlignment.Center,
			IsHitTestVisible = false
		};
		searchSurface.Children.Add(searchHint);
		Grid.SetRow(searchSurface, 1);
		root.Children.Add(searchSurface);
		var list = new StackPanel();
		var scroll = new ScrollViewer
		{
			Content = list,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			CanContentScroll = false,
			Margin = new Thickness(0, 8, 0, 10)
		};
		Grid.SetRow(scroll, 2);
		root.Children.Add(scroll);
		// Shown for untracked quantities, and reused by Apply to display an error message, which
		// replaces this text.
		var note = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			FontSize = 11.5,
			Foreground = Brush("#865E25"),
			Margin = new Thickness(0, 0, 0, 14),
			Text = L(
				"Some quantities remain included pending source-allocation review. Hover here for affected items and quantities.",
				"تبقى بعض الكميات ضمن الحساب لحين مراجعة توزيعها على المصادر. مرّر المؤشر هنا لعرض البنود والكميات المتأثرة."),
			Visibility = hasUntracked ? Visibility.Visible : Visibility.Collapsed
		};
		Grid.SetRow(note, 3);
		root.Children.Add(note);
		if (allocationIssues is { Count: > 0 })
		{
			// Maps known reason codes to readable text; any other code falls to the generic
			// no-allocation text.
			string Reason(string reason) => reason switch
			{
				"manual-quantity-adjustment" => L("Manual quantity differs from counted sources", "الكمية المعدلة يدويًا تختلف عن مجموع المصادر المحتسبة"),
				"quantity-allocation-mismatch" => L("Quantity differs from counted sources; manual editing is not established", "الكمية تختلف عن مجموع المصادر المحتسبة؛ لم يثبت تعديلها يدويًا"),
				"unresolved-source-quantity" => L("Source quantity is unresolved; this does not mean the source folder is missing", "كمية المصدر غير محسومة؛ لا يعني ذلك فقدان مجلد المصدر"),
				"missing-source-folder" => L("Counted quantity has no verified source folder", "كمية محتسبة بلا مجلد مصدر موثق"),
				_ => L("No counted source allocation", "لا يوجد توزيع على مصادر محتسبة")
			};
			// One block per issue, separated by blank lines: number and description, id, reason,
			// the stored, counted and retained quantities, then one line per evidence source
			// giving its path, sheet, row and quantity.
			var detailText = string.Join("\n\n",
				allocationIssues.Select(issue => $"{issue.ItemNumber} {issue.Description}\n{issue.ItemId}\n" +
					$"{Reason(issue.Reason)}\n" + L(
						$"Stored: {issue.StoredQuantity:G29} {issue.Unit}; counted sources: {issue.CountedQuantity:G29}; retained: {issue.RetainedQuantity:G29}",
						$"المحفوظة: {issue.StoredQuantity:G29} {issue.Unit}؛ مجموع المصادر: {issue.CountedQuantity:G29}؛ المحتفظ بها: {issue.RetainedQuantity:G29}") +
					"\n" + string.Join("\n", issue.Evidence.Select(s =>
						$"{s.SourceRelativePath} · {s.SourceSheet} · {L("row", "صف")} {s.SourceRow}: {s.Quantity:G29}"))));
			// The tooltip scrolls after 340 px and is kept for 60 seconds so long issue lists stay
			// readable; the same text is exposed as automation help text.
			note!.ToolTip = new ScrollViewer
			{
				MaxHeight = 340,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				Content = new TextBlock
				{
					Text = detailText,
					MaxWidth = 600,
					TextWrapping = TextWrapping.Wrap,
					FlowDirection = root.FlowDirection
				}
			};
			AutomationProperties.SetHelpText(note, detailText);
			ToolTipService.SetShowDuration(note, 60000);
		}
		// The buttons are added first and docked right, so the count, added last, takes the
		// remaining width.
		var footer = new DockPanel { LastChildFill = true };
		Grid.SetRow(footer, 4);
		root.Children.Add(footer);
		var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
		DockPanel.SetDock(actions, Dock.Right);
		footer.Children.Add(actions);
		var cancel = Button(L("Cancel", "إلغاء"), false);
		var save = Button(L("Apply", "تطبيق"), true);
		actions.Children.Add(cancel);
		actions.Children.Add(save);
		var count = new TextBlock
		{
			VerticalAlignment = VerticalAlignment.Center,
			FontSize = 11.5,
			Foreground = Brush("#5F6E7F"),
			TextWrapping = TextWrapping.Wrap
		};
		footer.Children.Add(count);
		// Counts sources whose id is not in the draft: 10 sources with 3 excluded gives "7 of 10".
		// Draft ids matching no source do not change the count but are still passed to apply.
		void Count()
		{
			var visible = sources.Count(s => !draft.Contains(s.Id));
			count.Text = L($"{visible} of {sources.Count} visible locations", $"{visible} من {sources.Count} مواقع ظاهرة");
		}
		var rows = new List<(SourceFolderLocation Source, FrameworkElement Row)>();
		foreach (var source in sources)
		{
			var grid = new Grid { Margin = new Thickness(10, 8, 12, 8) };
			grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
			// Checked means included, which is the inverse of membership in the draft.
			var check = new CheckBox
			{
				IsChecked = !draft.Contains(source.Id),
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 12, 0)
			};
			AutomationProperties.SetName(check, source.Name + " · " + source.RelativePath);
			AutomationProperties.SetAutomationId(check, "SourceFolder." + source.Id);
			grid.Children.Add(check);
			var icon = new PackageFolderIcon
			{
				Width = 37,
				Height = 33,
				Margin = new Thickness(0, 0, 12, 0),
				VerticalAlignment = VerticalAlignment.Center
			};
			Grid.SetColumn(icon, 1);
			grid.Children.Add(icon);
			var ink = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
			ink.Children.Add(new TextBlock { Text = source.Name, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brush("#243C57"), TextTrimming = TextTrimming.CharacterEllipsis });
			ink.Children.Add(new TextBlock
			{
				Text = source.RelativePath,
				FontSize = 10.5,
				Foreground = Brush("#758294"),
				TextTrimming = TextTrimming.CharacterEllipsis,
				Margin = new Thickness(0, 3, 0, 0),
				FlowDirection = FlowDirection.LeftToRight,
				TextAlignment = arabic ? TextAlignment.Right : TextAlignment.Left
			});
			Grid.SetColumn(ink, 2);
			grid.Children.Add(ink);
			var row = new Border
			{
				Child = grid,
				CornerRadius = new CornerRadius(7),
				Margin = new Thickness(0, 0, 0, 5),
				BorderThickness = new Thickness(1),
				ToolTip = source.RelativePath
			};
			// Derives the colours from the check state; MouseLeave calls it to undo the hover
			// tint.
			void Paint()
			{
				row.Background = Brush(check.IsChecked == true ? "#F0F5FA" : "#FAFAFB");
				row.BorderBrush = Brush(check.IsChecked == true ? "#D5E2EF" : "#E4E7EB");
			}
			// Click fires only for user toggles, and IsChecked already holds the new state here,
			// so the draft follows it.
			check.Click += (_, _) =>
			{
				if (check.IsChecked == true)
				{
					draft.Remove(source.Id);
				}
				else
				{
					draft.Add(source.Id);
				}
				Paint();
				Count();
			};
			row.MouseEnter += (_, _) => row.Background = Brush("#E8EFF7");
			row.MouseLeave += (_, _) => Paint();
			Paint();
			list.Children.Add(row);
			rows.Add((source, row));
		}
		if (sources.Count == 0)
		{
			list.Children.Add(new TextBlock
			{
				Text = L("No reliably identified source folders. Existing quantities remain included.", "لا توجد مجلدات مصدر موثقة. تبقى الكميات الحالية ضمن الحساب."),
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(4, 16, 4, 20),
				Foreground = Brush("#637080")
			});
		}
		// Case-insensitive substring match on name plus path with a trimmed query; an empty query
		// matches every row. The hint uses the untrimmed text, so typing only spaces still hides
		// it.
		search.TextChanged += (_, _) =>
		{
			searchHint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
			foreach (var entry in rows)
			{
				entry.Row.Visibility = (entry.Source.Name + " " + entry.Source.RelativePath).Contains(
					search.Text.Trim(), StringComparison.OrdinalIgnoreCase)
						? Visibility.Visible
						: Visibility.Collapsed;
			}
		};
		Count();
		var surface = window.Content as FrameworkElement ?? window;
		// Width stays within 240 to 510 and max height within 160 to 560. The wrapper's max height
		// adds 16 for the card's 8 px margin on each side.
		var card = new Border
		{
			Child = root,
			Width = Math.Min(510, Math.Max(240, surface.ActualWidth - 40)),
			MaxHeight = Math.Min(560, Math.Max(160, surface.ActualHeight - 65)),
			Background = Brush("#F6F7F9"),
			BorderBrush = Brush("#D0D7E0"),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(12),
			Margin = new Thickness(8),
			Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = .18, Color = Color.FromRgb(30, 48, 68) }
		};
		Card = card;
		var content = new Border { Child = Card, MaxHeight = Card.MaxHeight + 16 };
		popup = new Popup
		{
			Child = content,
			PlacementTarget = anchor,
			Placement = PlacementMode.Custom,
			StaysOpen = false,
			AllowsTransparency = true,
			PopupAnimation = PopupAnimation.Fade,
			CustomPopupPlacementCallback = (size, target, offset) =>
			{
				var atAnchor = anchor.TranslatePoint(new Point(), surface);
				var x = Math.Clamp(arabic ? target.Width - size.Width : 0, -atAnchor.X + 8,
					Math.Max(-atAnchor.X + 8, surface.ActualWidth - atAnchor.X - size.Width - 8));
				var y = Math.Clamp(target.Height + 5, -atAnchor.Y + 8,
					Math.Max(-atAnchor.Y + 8, surface.ActualHeight - atAnchor.Y - size.Height - 8));
				return [new CustomPopupPlacement(new Point(x, y), PopupPrimaryAxis.None)];
			}
		};
		// Tab cycles inside the popup instead of leaving it, and Escape closes it from any focused
		// child.
		KeyboardNavigation.SetTabNavigation(content, KeyboardNavigationMode.Cycle);
		content.PreviewKeyDown += (_, e) =>
		{
			if (e.Key == Key.Escape)
			{
				Close();
				e.Handled = true;
			}
		};
		cancel.Click += (_, _) => Close();
		// Both buttons stay disabled while the callback runs, so Apply cannot start twice or be
		// cancelled midway. On failure the popup stays open with the draft intact.
		save.Click += async (_, _) =>
		{
			save.IsEnabled = cancel.IsEnabled = false;
			try
			{
				await apply(draft.ToArray());
				Close();
			}
			catch (Exception ex)
			{
				note.Text = ex.Message;
				note.Visibility = Visibility.Visible;
				save.IsEnabled = cancel.IsEnabled = true;
			}
		};
		void OwnerMoved(object? sender, EventArgs e) => Close();
		window.LocationChanged += OwnerMoved;
		window.SizeChanged += OwnerMoved;
		popup.Closed += (_, _) =>
		{
			window.LocationChanged -= OwnerMoved;
			window.SizeChanged -= OwnerMoved;
			if (window.IsActive)
			{
				anchor.Focus();
			}
		};
		// Focus goes to the search box if it is shown, otherwise into the first row, otherwise to
		// Cancel when the list is empty.
		popup.Opened += (_, _) =>
		{
			if (search.IsVisible)
			{
				search.Focus();
			}
			else if (rows.Count > 0)
			{
				rows[0].Row.MoveFocus(new(FocusNavigationDirection.First));
			}
			else
			{
				cancel.Focus();
			}
		};
		popup.IsOpen = true;
	}

	/// <summary>
	/// Parses a colour string into a new brush on each call; a string that cannot be parsed makes
	/// the conversion throw.
	/// </summary>
	internal static SolidColorBrush Brush(string color) =>
		new((Color)ColorConverter.ConvertFromString(color));
}

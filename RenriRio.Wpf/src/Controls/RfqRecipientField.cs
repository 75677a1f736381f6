/*
 * Wraps a recipient TextBox in a bordered field that switches between the raw text editor and a
 * row of chips built from its text. A private _editing flag decides which of the two is shown.
 * Keyboard focus on the TextBox sets the flag and losing focus clears it, and each change calls
 * Refresh. Chip and Add buttons call Edit to go back to the text, while Remove rewrites the text
 * without one address.
 */
namespace RenriRio.Wpf.Controls;

using RenriRio.Core.Procurement;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// Address-chip editor: display mode shows each address as a chip with a remove button
/// and ends with an Add button; clicking a chip (or Add) switches back to the text editor.
public sealed class RfqRecipientField : Border
{
    readonly TextBox _source;
    readonly WrapPanel _chips = new() { VerticalAlignment = VerticalAlignment.Center };
    readonly Grid _layout = new();
    bool _editing;
    public Func<string, string>? DisplayName { get; set; }
    public Func<bool>? IsArabic { get; set; }

    public RfqRecipientField(TextBox source)
    {
        _source = source;
        CornerRadius = new CornerRadius(7);
        BorderThickness = new Thickness(1);
        BorderBrush = new SolidColorBrush(Color.FromRgb(205, 216, 232));
        Background = Brushes.White;
        MinHeight = 36;
        _source.BorderThickness = new Thickness(0);
        _source.Background = Brushes.Transparent;
        source.MinHeight = 32;
        _layout.Children.Add(_chips);
        _layout.Children.Add(_source);
        Child = _layout;
        Padding = new Thickness(4, 2, 4, 2);
        // While editing, typing does not rebuild chips; they are rebuilt once focus leaves.
        _source.TextChanged += (_, _) => { if (!_editing) Refresh(); };
        _source.GotKeyboardFocus += (_, _) => { _editing = true; Refresh(); };
        _source.LostKeyboardFocus += (_, _) => { _editing = false; Refresh(); };
        Refresh();
    }

    public void Refresh()
    {
        _source.Visibility = _editing ? Visibility.Visible : Visibility.Collapsed;
        _chips.Visibility = _editing ? Visibility.Collapsed : Visibility.Visible;
        // Nothing is rebuilt while editing, so the chips show the text as of the last non-editing
        // refresh.
        if (_editing) return;
        _chips.Children.Clear();
        var addresses = _source.Text
            .Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var address in addresses)
        {
            var chip = new StackPanel { Orientation = Orientation.Horizontal };
            var name = new Button { Content = DisplayName?.Invoke(address) ?? address, ToolTip = address, Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Padding = new Thickness(4, 2, 3, 2), FontSize = 11.0, MaxWidth = 240,
                FlowDirection = QuotationTextDirection.Of(DisplayName?.Invoke(address) ?? address) };
            name.Click += (_, _) => Edit();
            chip.Children.Add(name);
            var remove = new Button { Content = "×", ToolTip = IsArabic?.Invoke() == true ? "إزالة" : "Remove", Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Padding = new Thickness(3, 0, 5, 0), FontSize = 14.0, Focusable = false };
            remove.Click += (_, _) => Remove(address);
            chip.Children.Add(remove);
            // Both chip buttons get the same tag and, when the resource is found, the shared
            // style.
            foreach (Button button in chip.Children)
            {
                button.Tag = "QcKeepStyle";
                if (TryFindResource("QcRecipientChipButton") is Style chipButtonStyle) button.Style = chipButtonStyle;
            }
            _chips.Children.Add(new Border { Child = chip, CornerRadius = new CornerRadius(5),
                Background = new SolidColorBrush(Color.FromRgb(232, 241, 255)), Margin = new Thickness(2) });
        }
        // With no addresses the Add button shows a labelled prompt; otherwise it shows only the
        // plus sign.
        var add = new Button { Content = addresses.Length == 0 ? (IsArabic?.Invoke() == true ? "＋  بريد إلكتروني" : "＋  Email") : "＋",
            ToolTip = _source.ToolTip, Tag = "QcKeepStyle", Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 2, 6, 2), MinHeight = 26 };
        if (TryFindResource("QcRecipientChipButton") is Style addButtonStyle) add.Style = addButtonStyle;
        // If the text passes ValidRecipients, trailing separators are trimmed and "; " is appended
        // so a new address can follow. Edit runs either way.
        add.Click += (_, _) => { if (RfqMailDraftPolicy.ValidRecipients(_source.Text)) _source.Text = _source.Text.TrimEnd(' ', ',', ';', '\n') + "; "; Edit(); };
        _chips.Children.Add(add);
    }
    /// <summary>
    /// Refresh runs before Focus so the TextBox is already visible, and the caret is placed after
    /// the last character.
    /// </summary>
    public void Edit() { _editing = true; Refresh(); _source.Focus(); _source.CaretIndex = _source.Text.Length; }
    /// <summary>
    /// Rejoins the remaining entries with "; ", so separators are normalised and empty entries
    /// vanish. Every case-insensitive match of the address is dropped.
    /// </summary>
    public void Remove(string address) { _source.Text = string.Join("; ", _source.Text.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(v => !v.Equals(address, StringComparison.OrdinalIgnoreCase))); Refresh(); }
}

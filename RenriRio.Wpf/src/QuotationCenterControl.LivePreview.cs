/*
 * Builds the formatting toolbar for the mail body editor as a WrapPanel of glyph buttons, a
 * paragraph-style combo, and two buttons that open menus for text alignment and template
 * variables. Each click is routed to _body, either as a standard WPF ApplicationCommands or
 * EditingCommands call aimed at _body, as a method on _body, or through PreviousBodyCommand.
 * Tooltips are added to _localizers so they can be set again when the language changes. The combo
 * checks _mailToolbarSync so that setting its selection from code does not reapply a style to the
 * text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl
{
    private UIElement BuildMailAuthoringToolbar()
    {
        var styles = new ComboBox { Style = QStyle("QcCompactCombo"), Width = 104, Height = 30, ToolTip = "Heading, subheading, or paragraph style" };
        foreach (var style in new[] { "Subheading", "Heading", "Paragraph" })
            styles.Items.Add(new ComboBoxItem { Content = style, Tag = style });
        // The initial selection is set before the handler is attached, so building the toolbar
        // does not apply a style to the body.
        styles.SelectedIndex = 0;
        styles.SelectionChanged += (_, _) =>
        {
            // When _mailToolbarSync is set, the selection is only being brought in line with the
            // caret, so no style is applied.
            if (!_mailToolbarSync && styles.SelectedItem is ComboBoxItem { Tag: string style }) _body.ApplyParagraphStyle(style);
        };
        var tools = new WrapPanel();
        void Separator() => tools.Children.Add(new Border { Width = 1, Height = 21, Background = ItemBrush("#D7E0ED"), Margin = new Thickness(5, 4, 5, 4) });
        Button Tool(string id, string symbol, string en, string ar, Action action)
        {
            // Non-focusable buttons leave keyboard focus and the text selection in the editor, so
            // each command acts on what the user selected; left-to-right flow keeps the glyphs
            // from being mirrored in a right-to-left layout.
            var button = new Button { Content = symbol, Style = QStyle("QcMailTool"), Tag = "QcKeepStyle", Focusable = false, FlowDirection = FlowDirection.LeftToRight };
            ItemId(button, id);
            // The registered localizer refreshes the tooltip on a later language switch, and the
            // next line sets it for the current language.
            _localizers.Add(() => button.ToolTip = Lq(en, ar));
            button.ToolTip = Lq(en, ar);
            button.Click += (_, _) => action();
            tools.Children.Add(button);
            return button;
        }
        Tool("styles", "AA", "Styles", "أنماط", () => { });
        styles.Tag = "QcMailStyleCombo";
        tools.Children.Add(styles);
        Separator();
        Tool("undo", "↶", "Undo · Ctrl+Z", "تراجع · Ctrl+Z", () => PreviousBodyCommand("undo"));
        Tool("redo", "↷", "Redo · Ctrl+Y", "إعادة · Ctrl+Y", () => PreviousBodyCommand("redo"));
        // The command is given _body as its target, because the clicked button takes no focus that
        // could act as the target.
        Tool("cut", "✂", "Cut · Ctrl+X", "قص · Ctrl+X", () => ApplicationCommands.Cut.Execute(null, _body));
        Tool("copy", "⧉", "Copy · Ctrl+C", "نسخ · Ctrl+C", () => ApplicationCommands.Copy.Execute(null, _body));
        Tool("paste", "⎙", "Paste · Ctrl+V", "لصق · Ctrl+V", () => ApplicationCommands.Paste.Execute(null, _body));
        Tool("delete", "⌫", "Delete selection", "حذف التحديد", () => PreviousBodyCommand("delete"));
        Tool("selectAll", "◰", "Select all · Ctrl+A", "تحديد الكل · Ctrl+A", () => ApplicationCommands.SelectAll.Execute(null, _body));
        Separator();
        Tool("label", "LBL", "Insert plain label", "إدخال تسمية عادية", () => _body.InsertPlainLabel());
        var oldButtons = new[]
        {
            Tool("bold", "B", "Bold · Ctrl+B", "عريض · Ctrl+B", () => _body.CurrentFormatting.Bold = !_body.CurrentFormatting.Bold),
            Tool("italic", "I", "Italic · Ctrl+I", "مائل · Ctrl+I", () => _body.CurrentFormatting.Italic = !_body.CurrentFormatting.Italic)
        };
        // The button is declared first so the click lambda can refer to it, and it is assigned
        // before any click can occur.
        Button alignment = null!;
        alignment = Tool("align", "≡", "Alignment", "المحاذاة", () =>
        {
            // A left-click opens the menu from code, and PlacementTarget places it at this button
            // instead of the mouse position.
            alignment.ContextMenu!.PlacementTarget = alignment;
            alignment.ContextMenu.IsOpen = true;
        });
        alignment.ContextMenu = new ContextMenu();
        foreach (var entry in new[] { ("left", "Align left", "محاذاة لليسار"), ("center", "Center", "توسيط"), ("right", "Align right", "محاذاة لليمين"), ("justify", "Justify", "ضبط") })
        {
            var menu = new MenuItem { Header = Lq(entry.Item2, entry.Item3), Tag = entry.Item1 };
            // An item with no string tag falls back to left alignment.
            menu.Click += (s, _) => _body.ApplyTextAlignment(((MenuItem)s!).Tag as string ?? "left");
            alignment.ContextMenu.Items.Add(menu);
        }
        Button variables = null!;
        variables = Tool("vars", "{}", "Variables", "المتغيرات", () =>
        {
            variables.ContextMenu!.PlacementTarget = variables;
            variables.ContextMenu.IsOpen = true;
        });
        variables.ContextMenu = new ContextMenu();
        foreach (var variable in new[] { "%RfqNumber%", "%Deadline%", "%FromName%", "%ProjectName%", "%VendorName%", "%ScopeList%", "%SupplierContact%",
            "%ItemMfrDesc%", "%Brand%", "%Quantity%", "%Uom%", "%FabProvider%", "%RevisionReason%" })
        {
            var menu = new MenuItem { Header = variable, Tag = variable };
            // Each loop pass captures its own variable, so each menu item inserts its own token,
            // such as %Deadline%.
            menu.Click += (s, _) => MailRichTextEditor.InsertVariable(_body, variable);
            variables.ContextMenu.Items.Add(menu);
        }
        var underline = Tool("underline", "U̲", "Underline · Ctrl+U", "تسطير · Ctrl+U", () => EditingCommands.ToggleUnderline.Execute(null, _body));
        Tool("list_bullet", "•", "Bulleted list", "قائمة نقطية", () => EditingCommands.ToggleBullets.Execute(null, _body));
        Tool("list_number", "1.", "Numbered list", "قائمة مرقمة", () => EditingCommands.ToggleNumbering.Execute(null, _body));
        void OldButtonTooltips()
        {
            oldButtons[0].ToolTip = Lq("Bold · Ctrl+B", "عريض · Ctrl+B");
            oldButtons[1].ToolTip = Lq("Italic · Ctrl+I", "مائل · Ctrl+I");
        }
        OldButtonTooltips();
        return tools;
    }
}

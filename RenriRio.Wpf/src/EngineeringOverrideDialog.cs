/*
 * Builds, entirely in code, a modal window where an engineer picks one field of a BOQ item, enters
 * an approved value and gives a reason. Each time the selection changes, the field's current value
 * is reloaded from EngineeringOverrideService, any error is cleared and a hint of accepted forms
 * is shown. Save checks the value through the same service and requires a non-empty reason before
 * it closes with a true result. Reset closes with a true result without checking anything, and
 * Cancel or Escape close with a false result. After the dialog closes, the caller reads Field,
 * NewValue, Reason and ResetOverride.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf;

/// <summary>
/// Deliberate, reasoned engineer intervention dialog for a single field of a BOQ item.
/// </summary>
public sealed class EngineeringOverrideDialog : Window
{
    /// <summary>
    /// Item whose current field values are read into the value box on every selection change. The
    /// dialog itself never modifies it.
    /// </summary>
    private readonly BoqItem _item;
    /// <summary>
    /// Holds FieldOption records. Its SelectedValuePath makes SelectedValue the bare enum value
    /// rather than the record.
    /// </summary>
    private readonly ComboBox _field = new() { MinHeight = 38 };
    private readonly TextBox _value = new() { MinHeight = 42, TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _reason = new() { MinHeight = 54, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _hint = new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontSize = 11,
        Foreground = Brush("#60738B"),
        Margin = new Thickness(0, 6, 0, 12)
    };
    private readonly TextBlock _error = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brush("#AD4C00"),
        Margin = new Thickness(0, 8, 0, 8)
    };

    /// <summary>
    /// Unboxes the selected option's value, so it is only readable while an option is selected. The
    /// constructor selects the first option for this reason.
    /// </summary>
    public EngineeringOverrideField Field => (EngineeringOverrideField)_field.SelectedValue;
    public string NewValue => _value.Text.Trim();
    /// <summary>
    /// Trimmed, so a reason made only of whitespace counts as empty and is rejected by Save.
    /// </summary>
    public string Reason => _reason.Text.Trim();
    /// <summary>
    /// Only the Reset button sets this. When it is true, NewValue and Reason have not been
    /// validated.
    /// </summary>
    public bool ResetOverride { get; private set; }

    public EngineeringOverrideDialog(BoqItem item, bool arabic)
    {
        _item = item;
        _field.Style = TenderWorkspaceUi.Style("TenderComboBox");
        _value.Style = TenderWorkspaceUi.Style("TenderTextBox");
        _reason.Style = TenderWorkspaceUi.Style("TenderTextBox");
        // The handler runs at load time, after the constructor has assigned Content, so the root
        // element exists by then.
        Loaded += (_, _) =>
        {
            if (Content is FrameworkElement root)
            {
                ModernWorkspacePopup.AnimateIn(root);
            }
        };
        Title = arabic ? "تعديل هندسي معتمد" : "Engineer override";
        Width = 600;
        Height = 590;
        MinWidth = 480;
        MinHeight = 490;
        // Caps the height at the desktop work area so the borderless 590-pixel window cannot
        // extend past the screen.
        MaxHeight = SystemParameters.WorkArea.Height;
        // With the system chrome removed and a transparent background, the rounded white Border
        // set as Content forms the visible frame.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.CanResize;
        FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        var shell = new Grid { Margin = new Thickness(26), RowDefinitions =
        {
            new RowDefinition { Height = GridLength.Auto },
            new RowDefinition(),
            new RowDefinition { Height = GridLength.Auto }
        } };
        var title = ArabicHeaderTypography.Apply(new TextBlock
        {
            Text = Title,
            FontSize = 23,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("#08244A"),
            Margin = new Thickness(0, 0, 0, 18)
        }, arabic);
        // There is no system title bar, so dragging the title text is the only way to move the
        // window.
        title.MouseLeftButtonDown += (_, _) => DragMove();
        shell.Children.Add(title);

        var form = new StackPanel();
        form.Children.Add(new Border
        {
            Background = Brush("#F1F7FF"),
            BorderBrush = Brush("#D7E6FA"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 16),
            Child = new TextBlock
            {
                Text = item.Description,
                Foreground = Brush("#08244A"),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 76,
                TextTrimming = TextTrimming.CharacterEllipsis
            }
        });
        AddField(arabic ? "الحقل" : "Field");
        form.Children.Add(_field);
        // Creates one option per enum value in declaration order, each labelled by LabelFor for
        // the chosen language.
        _field.ItemsSource = Enum.GetValues<EngineeringOverrideField>().Select(field => new FieldOption(field, LabelFor(field, arabic))).ToArray();
        _field.DisplayMemberPath = nameof(FieldOption.Label);
        _field.SelectedValuePath = nameof(FieldOption.Value);
        AddField(arabic ? "القيمة المعتمدة" : "Approved value");
        form.Children.Add(_value);
        form.Children.Add(_hint);
        AddField(arabic ? "سبب التعديل" : "Reason for change");
        form.Children.Add(_reason);
        form.Children.Add(_error);
        form.Children.Add(new TextBlock
        {
            Text = arabic ? "يُحفظ قرارك مع البند ويظل معتمدًا عند إعادة الاستيراد." : "Your decision is saved with this item and retained on reimport.",
            Foreground = Brush("#60738B"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        });
        // The ScrollViewer fills the star-sized middle row, so the form scrolls instead of pushing
        // the buttons off when the window is shorter than the content.
        var scroll = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        shell.Children.Add(scroll);

        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        // The order of the AddButton calls sets the button order in the WrapPanel. The panel is
        // right-aligned and flips with FlowDirection in Arabic.
        AddButton(arabic ? "إلغاء" : "Cancel", primary: false, () => DialogResult = false);
        AddButton(arabic ? "إزالة التعديل" : "Reset field", primary: false, () =>
        {
            ResetOverride = true;
            DialogResult = true;
        });
        // The value is validated before the reason, so a bad value is reported first. Any
        // ArgumentException message is shown in the error text and the dialog stays open; other
        // exception types are not caught here.
        AddButton(arabic ? "حفظ التعديل" : "Save override", primary: true, () =>
        {
            try
            {
                EngineeringOverrideService.Validate(Field, NewValue);
                if (Reason.Length == 0)
                {
                    throw new ArgumentException(arabic ? "أدخل سبب التعديل." : "Enter a reason for this change.");
                }
                DialogResult = true;
            }
            catch (ArgumentException ex)
            {
                _error.Text = ex.Message;
            }
        });
        Grid.SetRow(actions, 2);
        shell.Children.Add(actions);

        Content = new Border
        {
            Child = shell,
            Background = Brushes.White,
            BorderBrush = Brush("#BAD4F6"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16)
        };
        // Subscribing before setting SelectedIndex to 0 makes RefreshField run for the initial
        // selection, which fills in the value and hint at startup.
        _field.SelectionChanged += (_, _) => RefreshField();
        _field.SelectedIndex = 0;
        // PreviewKeyDown tunnels from the window down, so Escape is caught even while a text box
        // or the combo box has focus.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
            }
        };

        void AddField(string text)
        {
            form.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush("#536A82"),
                Margin = new Thickness(0, 8, 0, 5)
            });
        }

        void AddButton(string text, bool primary, Action action)
        {
            var button = new Button { Content = text, MinWidth = 110, Height = 38, Margin = new Thickness(6, 0, 0, 4) };
            // A resource reference is looked up from the application or window resources when
            // applied, so the modal button styles must be defined there.
            button.SetResourceReference(StyleProperty, primary ? "ModalPrimaryButton" : "ModalSecondaryButton");
            button.Click += (_, _) => action();
            actions.Children.Add(button);
        }
    }

    /// <summary>
    /// Replaces whatever was typed in the value box with the item's current value for the newly
    /// selected field, so edits are lost on a switch, while the reason text is kept. For example,
    /// selecting WorkStage shows every WorkStage name joined by " · ".
    /// </summary>
    private void RefreshField()
    {
        _value.Text = EngineeringOverrideService.CurrentValue(_item, Field);
        _error.Text = "";
        _hint.Text = Field switch
        {
            EngineeringOverrideField.Discipline => "Mechanical / Electrical",
            EngineeringOverrideField.WorkStage => string.Join(" · ", Enum.GetNames<WorkStage>()),
            EngineeringOverrideField.CommercialScope => string.Join(" · ", Enum.GetNames<CommercialScope>()),
            EngineeringOverrideField.CommercialStatus => string.Join(" · ", Enum.GetNames<CommercialStatus>()),
            EngineeringOverrideField.Size => "DN50 · OD50 mm · 2 inch · 16 mm² · 5 kW",
            _ => ""
        };
    }

    /// <summary>
    /// In Arabic, every named field has its own label, and any other value falls back to the
    /// default label. In English, only four fields get spaced labels; the rest show the raw enum
    /// name, so ResourceGroup displays as "ResourceGroup".
    /// </summary>
    private static string LabelFor(EngineeringOverrideField field, bool arabic) => arabic
        ? field switch
        {
            EngineeringOverrideField.Description => "الوصف",
            EngineeringOverrideField.Specification => "المواصفات",
            EngineeringOverrideField.Discipline => "التخصص",
            EngineeringOverrideField.System => "النظام",
            EngineeringOverrideField.Subsystem => "النظام الفرعي",
            EngineeringOverrideField.Family => "عائلة البند",
            EngineeringOverrideField.WorkStage => "مرحلة التنفيذ",
            EngineeringOverrideField.CommercialScope => "نطاق الأعمال",
            EngineeringOverrideField.CommercialStatus => "الحالة التجارية",
            EngineeringOverrideField.Unit => "الوحدة",
            EngineeringOverrideField.Size => "المقاس / السعة",
            EngineeringOverrideField.ResourceGroup => "المجموعة الهندسية",
            _ => "التوصية"
        }
        : field switch
        {
            EngineeringOverrideField.CommercialScope => "Commercial scope",
            EngineeringOverrideField.CommercialStatus => "Commercial status",
            EngineeringOverrideField.WorkStage => "Work stage",
            EngineeringOverrideField.Size => "Size / capacity",
            _ => field.ToString()
        };

    /// <summary>
    /// Parses a colour string into a new brush on each call. An unparsable string makes
    /// ColorConverter throw.
    /// </summary>
    private static SolidColorBrush Brush(string value) =>
        new((Color)ColorConverter.ConvertFromString(value));

    /// <summary>
    /// Display item for the combo box: Label is shown and Value is exposed through SelectedValue.
    /// </summary>
    private sealed record FieldOption(EngineeringOverrideField Value, string Label);
}

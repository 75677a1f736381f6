/*
 * Builds a bilingual profile-editing panel in code, fills it from IAccountProfileService, and
 * saves the edited name, job title and company fields back. The constructor merges style
 * dictionaries, builds the visual tree and fills the text boxes from the service's cached user.
 * When the control loads, InitializeAsync refreshes the profile, and only after that succeeds is
 * saving enabled. A baseline captured on each fill is compared with the current text to decide
 * whether closing needs confirmation. Close requests leave through CloseRequested, and failures
 * become localized messages in the footer status line.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RenriRio.Wpf.Authentication;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf.Controls;

/// <summary>
/// Hosts subscribe to CloseRequested to remove the editor and can replace ConfirmDiscard to decide
/// whether unsaved edits may be dropped.
/// </summary>
public sealed class AccountProfileEditor : UserControl
{
    private readonly IAccountProfileService service;
    /// <summary>
    /// When true, every L call returns the Arabic string and the control lays out right to left.
    /// </summary>
    private readonly bool ar;
    private readonly TextBox name = new();
    private readonly TextBox job = new();
    private readonly TextBox email = new();
    private readonly TextBox company = new();
    private readonly TextBox phone = new();
    private readonly TextBox address = new();
    private readonly TextBlock status = new()
    {
        TextWrapping = TextWrapping.Wrap
    };
    private readonly Button save = new();
    private readonly Button cancel = new();
    private readonly Grid content = new();
    /// <summary>
    /// Kept as a field so the SizeChanged handler can resize the side column after Build has placed
    /// it in the body grid.
    /// </summary>
    private readonly ColumnDefinition navigationWidth = new()
    {
        Width = new GridLength(224)
    };

    /// <summary>
    /// Null until Build assigns it, which is why the resize handler checks it.
    /// </summary>
    private TextBlock? brandName;
    /// <summary>
    /// Snapshot of the last filled profile; it stays null when the service has no current user, and
    /// IsDirty is then false.
    /// </summary>
    private AccountProfileEdit? baseline;
    /// <summary>
    /// Set only after a successful refresh; SaveAsync does nothing while it is false.
    /// </summary>
    private bool ready;
    private bool busy;
    /// <summary>
    /// Guards InitializeAsync so the refresh runs once, even though Loaded can be raised again when
    /// the control is re-added to a tree.
    /// </summary>
    private bool loaded;

    /// <summary>
    /// The default returns false, so a dirty editor refuses to close until the host supplies its
    /// own prompt.
    /// </summary>
    public Func<bool> ConfirmDiscard { get; set; } = () => false;
    public event EventHandler? CloseRequested;

    public AccountProfileEditor(IAccountProfileService service, bool arabic)
    {
        this.service = service;
        ar = arabic;

        FlowDirection = ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        Foreground = B("#112447");
        // Both dictionaries must be merged before Build, because Build looks up its button and
        // field styles with FindResource, which throws when a key is not found.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri(
                "/MEP RalviNo;component/Resources/QuotationSelectedItemsStyles.xaml",
                UriKind.Relative)
        });
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri(
                "/MEP RalviNo;component/Resources/AccountProfileStyles.xaml",
                UriKind.Relative)
        });

        Build();
        // Fills the boxes right away from the cached user, so the form shows data before the
        // refresh started on Loaded completes.
        Populate();
        // InitializeAsync catches its own exceptions, so this async handler does not let a failed
        // refresh escape.
        Loaded += async (_, _) => await InitializeAsync();
        SizeChanged += (_, _) =>
        {
            // Below 850 units of width the side column narrows; at 800 it becomes 170 wide with a
            // 16-point brand label, and at 900 it is 224 with 21 points.
            navigationWidth.Width = new GridLength(ActualWidth < 850 ? 170 : 224);
            if (brandName is not null)
            {
                brandName.FontSize = ActualWidth < 850 ? 16 : 21;
            }
        };
        // PreviewKeyDown tunnels from the root, so Escape is seen here before a focused text box.
        // Marking it handled stops it there, and the close still goes through CanClose.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            e.Handled = true;
            RequestClose();
        };
    }

    /// <summary>
    /// Compares a fresh ReadEdit with the baseline using the edit type's inequality. ReadEdit
    /// copies the baseline's revision and account id, so only the five editable text fields can
    /// make them differ.
    /// </summary>
    public bool IsDirty => baseline is not null && ReadEdit() != baseline;
    /// <summary>
    /// Hosts can read this to avoid tearing the control down while a save is in flight.
    /// </summary>
    public bool IsSaving => busy;

    private string L(string en, string arabic) => ar ? arabic : en;

    /// <summary>
    /// Creates a new brush from a colour string on every call.
    /// </summary>
    private static Brush B(string color) =>
        (Brush)new BrushConverter().ConvertFromString(color)!;

    private TextBlock Label(string text, double size = 13, bool strong = false) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap
    };

    private FrameworkElement Icon(bool building, double size = 28) => new System.Windows.Shapes.Path
    {
        Data = Geometry.Parse(building
            ? "M4,23 V2 H18 V23 M1,23 H23 M8,6 H10 M13,6 H15 M8,10 H10 M13,10 H15 M8,14 H10 M13,14 H15 M9,23 V18 H13 V23"
            : "M18,7 A6,6 0 1 0 6,7 A6,6 0 1 0 18,7 M2,25 V22 C2,14 22,14 22,22 V25 Z"),
        Width = size,
        Height = size,
        Stretch = Stretch.Uniform,
        Stroke = B(building ? "#536D8B" : "#0061FF"),
        StrokeThickness = 1.7
    };

    private Border IconTile(bool building) => new()
    {
        Background = B("#E8F1FF"),
        CornerRadius = new CornerRadius(14),
        Width = 52,
        Height = 52,
        Child = Icon(building)
    };

    private Button Action(string text, bool primary = false) => new()
    {
        Content = text,
        Style = (Style)FindResource(primary ? "QcItemsPrimary" : "QcItemsButton"),
        MinHeight = 40,
        Padding = new Thickness(18, 8, 18, 8),
        FontSize = 13,
        Margin = new Thickness(5, 0, 0, 0)
    };

    /// <summary>
    /// Wraps a text box in a labelled stack and applies the shared style, the length limit and the
    /// padding to the passed box itself. Build must therefore call this exactly once per box.
    /// </summary>
    private FrameworkElement Field(string title, TextBox field, int max,
        bool required = false, bool ltr = false)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        var label = Label(title, 13, true);
        // Required fields get a red asterisk appended to the label's inlines. The asterisk is only
        // a visual marker.
        if (required)
        {
            label.Inlines.Add(new System.Windows.Documents.Run(" *")
            {
                Foreground = B("#D62F3C")
            });
        }

        label.Margin = new Thickness(0, 0, 0, 5);
        stack.Children.Add(label);
        field.Style = (Style)FindResource("ProfileField");
        field.MinHeight = 38;
        field.FontSize = 14;
        field.MaxLength = max;
        // The 36-unit leading padding leaves room for the glyph overlaid in the same grid cell.
        field.Padding = new Thickness(36, 7, 12, 7);
        // Email and phone pass ltr so their text stays left to right even when the control is
        // right to left.
        if (ltr)
        {
            field.FlowDirection = FlowDirection.LeftToRight;
            field.TextAlignment = TextAlignment.Left;
        }

        // The visible title is reused as the automation name, so screen readers announce the same
        // label.
        field.SetValue(AutomationProperties.NameProperty, title);

        var host = new Grid();
        host.Children.Add(field);
        // The glyph is chosen by comparing instances. Any box other than the first five falls to
        // the last glyph, which the address box uses.
        string glyph = ReferenceEquals(field, name) ? "\uE77B"
            : ReferenceEquals(field, job) ? "\uE821"
            : ReferenceEquals(field, email) ? "\uE715"
            : ReferenceEquals(field, company) ? "\uE80F"
            : ReferenceEquals(field, phone) ? "\uE717"
            : "\uE707";
        // Hit testing is off so that clicks on the glyph reach the text box underneath. Inside a
        // right-to-left parent, horizontal alignment is mirrored, so Right for a left-to-right
        // field puts the glyph on that field's padded left side.
        host.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 16,
            Foreground = B("#637C9C"),
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = ltr && ar
                ? HorizontalAlignment.Right
                : HorizontalAlignment.Left,
            Margin = new Thickness(12, 0, 12, 0)
        });
        stack.Children.Add(host);
        return stack;
    }

    /// <summary>
    /// Returns a panel that already contains only the header, so callers append their fields to it.
    /// The returned panel is also the scroll target for navigation.
    /// </summary>
    private StackPanel Section(string title, string hint, bool building)
    {
        var panel = new StackPanel();
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 20) };
        var icon = IconTile(building);
        DockPanel.SetDock(icon, Dock.Right);
        header.Children.Add(icon);
        var text = new StackPanel { Margin = new Thickness(12, 0, 12, 0) };
        text.Children.Add(Label(title, 22, true));
        var hintLabel = Label(hint, 12, false);
        hintLabel.Foreground = B("#627898");
        hintLabel.Margin = new Thickness(0, 4, 0, 0);
        text.Children.Add(hintLabel);
        header.Children.Add(new Border
        {
            BorderBrush = B("#0061FF"),
            BorderThickness = new Thickness(4, 0, 0, 0),
            Child = text
        });
        panel.Children.Add(header);
        return panel;
    }

    /// <summary>
    /// Builds the tree: a title row, then a body with a side column and a content grid. The content
    /// grid holds the scrolling form above a footer with the status line and the actions.
    /// </summary>
    private void Build()
    {
        var host = new Grid
        {
            Background = new LinearGradientBrush(
                Color.FromRgb(255, 255, 255),
                Color.FromRgb(243, 247, 253),
                90)
        };
        var root = host;
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var title = new DockPanel { Margin = new Thickness(24, 18, 24, 18) };
        // Makes the title row act as a window caption: a double click toggles maximized, and a
        // single press drags the window.
        title.MouseLeftButtonDown += (_, e) =>
        {
            // Skips clicks already handled, such as those on the close button, and does nothing
            // when the control is not inside a window.
            if (e.Handled || Window.GetWindow(this) is not { } window)
                return;
            if (e.ClickCount == 2)
                window.WindowState = window.WindowState == WindowState.Maximized
                    ? WindowState.Normal
                    : WindowState.Maximized;
            else
                window.DragMove();
        };
        // The title close button goes through RequestClose, like Cancel and Escape.
        var close = Action("×");
        close.FontSize = 22;
        close.Padding = new Thickness(8, 0, 8, 0);
        close.Width = 38;
        close.Click += (_, _) => RequestClose();
        DockPanel.SetDock(close, Dock.Right);
        title.Children.Add(close);
        var icon = IconTile(false);
        icon.Margin = new Thickness(0, 0, 18, 0);
        DockPanel.SetDock(icon, Dock.Left);
        title.Children.Add(icon);
        var titleText = new StackPanel();
        titleText.Children.Add(ArabicHeaderTypography.Apply(
            Label(L("My Profile", "ملفي الشخصي"), 25, true), ar));
        var subtitle = Label(L("Manage your personal and company information", "إدارة بياناتك الشخصية وبيانات الشركة"), 14, false);
        subtitle.Foreground = B("#627898");
        titleText.Children.Add(subtitle);
        title.Children.Add(titleText);
        root.Children.Add(new Border
        {
            BorderBrush = B("#DCE5F1"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = title
        });

        var body = new Grid();
        body.ColumnDefinitions.Add(navigationWidth);
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(body, 1);
        root.Children.Add(body);

        var side = new DockPanel { Margin = new Thickness(18, 22, 18, 24) };
        var brand = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        var brandLabel = Label("MEP RalviNo", 21, true);
        brandLabel.FontStyle = FontStyles.Italic;
        brandLabel.Foreground = B("#7B899D");
        brand.Children.Add(brandLabel);
        brandName = brandLabel;
        brandName.TextWrapping = TextWrapping.NoWrap;
        // The brand label stays left to right and unwrapped in the Arabic layout; the resize
        // handler shrinks its font instead.
        brandLabel.FlowDirection = FlowDirection.LeftToRight;
        var caption = Label(L("A C C O U N T   S E T T I N G S", "إعدادات الحساب"), 9, false);
        caption.Margin = new Thickness(0, 5, 0, 0);
        caption.Foreground = B("#7588A3");
        brand.Children.Add(caption);
        DockPanel.SetDock(brand, Dock.Bottom);
        side.Children.Add(brand);

        var buttons = new StackPanel();
        side.Children.Add(buttons);
        body.Children.Add(new Border
        {
            BorderBrush = B("#DCE5F1"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = side
        });

        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(content, 1);
        body.Children.Add(content);

        var panel = new StackPanel { Margin = new Thickness(24, 22, 24, 12) };
        var personal = Section(
            L("Personal Information", "البيانات الشخصية"),
            L("Your personal and contact details used across the application", "بياناتك الشخصية وبيانات التواصل المستخدمة في التطبيق"),
            false);
        personal.Children.Add(Field(L("Full Name", "الاسم بالكامل"), name, 120, true));
        personal.Children.Add(Field(L("Job Title", "المسمى الوظيفي"), job, 120));
        personal.Children.Add(Field(L("Email Address", "البريد الإلكتروني"), email, 254, true, true));
        // Email is shown but read-only, and ReadEdit does not read it, so it never changes what is
        // saved.
        email.IsReadOnly = true;
        var bridge = Label(L("Your verified sign-in email is read-only. A verified email-change service is not available yet.", "بريد تسجيل الدخول الموثّق للعرض فقط. خدمة تغيير البريد مع التحقق غير متاحة حاليًا."), 12, false);
        bridge.Foreground = B("#627898");
        personal.Children.Add(bridge);
        panel.Children.Add(personal);
        panel.Children.Add(new Border
        {
            Height = 1,
            Background = B("#DCE5F1"),
            Margin = new Thickness(0, 22, 0, 20)
        });

        var companySection = Section(
            L("Company Information", "بيانات الشركة"),
            L("Company details used in RFQs, emails and supported exports", "بيانات الشركة المستخدمة في طلبات الأسعار والبريد والمستندات الداعمة"),
            true);
        companySection.Children.Add(Field(L("Company Name", "اسم الشركة"), company, 160, true));
        var companyGrid = new Grid();
        companyGrid.ColumnDefinitions.Add(new ColumnDefinition());
        companyGrid.ColumnDefinitions.Add(new ColumnDefinition());
        var companyPhone = Field(L("Company Phone", "هاتف الشركة"), phone, 50, ltr: true);
        companyPhone.Margin = new Thickness(0, 0, 12, 14);
        companyGrid.Children.Add(companyPhone);
        var companyAddress = Field(L("Company Address", "عنوان الشركة"), address, 400);
        Grid.SetColumn(companyAddress, 1);
        companyGrid.Children.Add(companyAddress);
        companySection.Children.Add(companyGrid);
        panel.Children.Add(companySection);

        var scroll = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        content.Children.Add(scroll);

        (string text, StackPanel target)[] navigation =
        {
            (L("Personal Information", "البيانات الشخصية"), personal),
            (L("Company Information", "بيانات الشركة"), companySection)
        };
        // Creates one button per section, with an icon and a label. The company icon is chosen by
        // comparing the target with companySection.
        foreach (var entry in navigation)
        {
            var button = Action(entry.text);
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.Margin = new Thickness(0, 0, 0, 10);
            button.MinHeight = 46;
            button.FontSize = 12;
            button.Padding = new Thickness(12, 8, 12, 8);
            var row = new DockPanel();
            var navIcon = Icon(entry.target == companySection, 20);
            navIcon.Margin = new Thickness(0, 0, 12, 0);
            DockPanel.SetDock(navIcon, Dock.Left);
            row.Children.Add(navIcon);
            row.Children.Add(Label(entry.text, 12, true));
            button.Content = row;
            button.Click += (_, _) =>
            {
                // BringIntoView asks the enclosing ScrollViewer to scroll the section into view.
                // The highlight then moves by resetting every button's background.
                entry.target.BringIntoView();
                // The cast is valid because this loop is the only code that adds children to the
                // panel, and it adds only buttons.
                foreach (Button child in buttons.Children)
                    child.Background = B("#F4F7FC");
                button.Background = B("#E5EFFF");
            };
            buttons.Children.Add(button);
        }
        ((Button)buttons.Children[0]).Background = B("#E5EFFF");

        var footer = new Grid { Margin = new Thickness(22, 14, 22, 16) };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        status.Foreground = B("#526B8A");
        status.Margin = new Thickness(0, 0, 12, 0);
        status.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(status);
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(actions, 1);
        footer.Children.Add(actions);
        cancel.Content = L("Cancel", "إلغاء");
        cancel.Style = (Style)FindResource("QcItemsButton");
        cancel.Padding = new Thickness(20, 10, 20, 10);
        cancel.Click += (_, _) => RequestClose();
        actions.Children.Add(cancel);
        save.Content = L("Save Changes", "حفظ التغييرات");
        save.Style = (Style)FindResource("QcItemsPrimary");
        save.Padding = new Thickness(20, 10, 20, 10);
        save.Margin = new Thickness(10, 0, 0, 0);
        // IsDefault lets Enter trigger saving. The button starts disabled, so Enter does nothing
        // until InitializeAsync succeeds.
        save.IsDefault = true;
        save.IsEnabled = false;
        save.Click += async (_, _) => await SaveAsync();
        actions.Children.Add(save);
        var hit = new Border
        {
            BorderBrush = B("#DCE5F1"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = footer
        };
        Grid.SetRow(hit, 1);
        content.Children.Add(hit);

        // The rounded border clips its contents so the gradient and the inner borders do not draw
        // past the corners.
        Content = new Border
        {
            CornerRadius = new CornerRadius(18),
            BorderBrush = B("#C9D8EC"),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = root
        };
    }

    /// <summary>
    /// Builds the candidate edit from the text boxes in the constructor's order: name, company,
    /// job, phone, address. Revision and account id come from the baseline, and without one they
    /// fall back to 0 and an empty id.
    /// </summary>
    private AccountProfileEdit ReadEdit() => new(
        name.Text, company.Text, job.Text, phone.Text, address.Text, baseline?.Revision ?? 0)
    {
        AccountId = baseline?.AccountId ?? string.Empty
    };

    /// <summary>
    /// Resets both the baseline and every text box from the service's current user. If there is no
    /// user, both are left untouched.
    /// </summary>
    private void Populate()
    {
        var identity = service.CurrentUser;
        if (identity is null)
            return;
        baseline = AccountProfileEdit.From(identity);
        name.Text = identity.FullName;
        company.Text = identity.CompanyName;
        job.Text = identity.JobTitle;
        email.Text = identity.Email;
        phone.Text = identity.CompanyPhone;
        address.Text = identity.CompanyAddress;
    }

    /// <summary>
    /// Awaits a refresh from the service. The boxes are refilled only if the user has not typed
    /// since the constructor filled them, so edits made during loading survive.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (loaded)
            return;
        loaded = true;
        try
        {
            await service.RefreshProfileAsync(CancellationToken.None);
            if (!IsDirty)
                Populate();
            // Reached only when the refresh did not throw. On failure, ready and the save button
            // stay false and the status shows the mapped error.
            ready = true;
            save.IsEnabled = true;
        }
        catch (Exception error)
        {
            status.Text = Error(error);
        }
    }

    /// <summary>
    /// Locks the form, validates and sends the edit, and then refills from the service. Because of
    /// that refill, IsDirty is false by the time CloseRequested is raised.
    /// </summary>
    public async Task SaveAsync()
    {
        // Save is ignored before a successful refresh and while another save is running, which
        // blocks double submits from Enter plus a click.
        if (!ready || busy)
            return;
        busy = true;
        save.IsEnabled = false;
        cancel.IsEnabled = false;
        // The email box is disabled too, although it is not part of the edit, so the whole form
        // looks locked.
        foreach (var field in new[] { name, job, email, company, phone, address })
            field.IsEnabled = false;
        try
        {
            // If validation or the service call throws, control jumps to the catch block and the
            // typed values stay in place for correction.
            var edit = ReadEdit().Validate();
            await service.SaveProfileAsync(edit, CancellationToken.None);
            Populate();
            status.Text = L("Profile saved.", "تم حفظ بيانات الملف الشخصي.");
            // Cleared before CloseRequested is raised so that handlers reading IsSaving or
            // CanClose see the save as finished. The finally block clears it again on every path.
            busy = false;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception error)
        {
            status.Text = Error(error);
        }
        finally
        {
            busy = false;
            // ready is already true here, because the method returns early otherwise, so the save
            // button is re-enabled after both success and failure.
            save.IsEnabled = ready;
            cancel.IsEnabled = true;
            foreach (var field in new[] { name, job, email, company, phone, address })
                field.IsEnabled = true;
        }
    }

    /// <summary>
    /// A running save always blocks closing. Otherwise a clean form closes immediately, and a dirty
    /// one closes only if ConfirmDiscard returns true.
    /// </summary>
    public bool CanClose() => !busy && (!IsDirty || ConfirmDiscard());

    private void RequestClose()
    {
        if (CanClose())
            CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Maps a failure to a localized message. Only AuthenticationUiException codes get specific
    /// wording, and any other exception gets the generic uncommitted-changes message.
    /// </summary>
    private string Error(Exception error)
    {
        if (error is AuthenticationUiException ui)
        {
            // Unknown public codes fall through to a generic connection message rather than
            // showing the raw code.
            return ui.PublicCode switch
            {
                "profile_invalid" => L("Enter Full Name and Company Name, and check field lengths and characters.", "أدخل الاسم بالكامل واسم الشركة، وراجع أطوال الحقول والأحرف المدخلة."),
                "profile_conflict" => L("The account was updated elsewhere. Close and reopen My Profile to review the latest saved values.", "تم تحديث الحساب من مكان آخر. أغلق الملف الشخصي وأعد فتحه لمراجعة آخر بيانات محفوظة."),
                "profile_unavailable" => L("Profile saving requires the account service update. Your current account remains unchanged.", "يتطلب حفظ الملف تحديث خدمة الحساب. بيانات حسابك الحالية لم تتغير."),
                "session_invalid" => L("The signed-in account changed or expired. Reopen My Profile after signing in.", "تغير الحساب المسجل أو انتهت الجلسة. أعد فتح الملف الشخصي بعد تسجيل الدخول."),
                _ => L("Could not save or load your profile. Check the connection and try again.", "تعذر حفظ أو تحميل بياناتك. تحقق من الاتصال وأعد المحاولة.")
            };
        }

        return L("Could not save or load your profile. Your changes have not been committed.", "تعذر حفظ أو تحميل بياناتك. لم تُعتمد تغييراتك.");
    }
}

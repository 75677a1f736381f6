/*
 * Builds a notification card from an ApplicationNotice: the notice kind selects an icon and accent
 * colours, and the title, body and local timestamp stack beside the icon. The public constructor
 * formats the time in the current UI culture, the internal one in ar-EG or en-US, and both chain
 * to the private constructor. Actions starts empty so callers can add buttons after construction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Globalization;
using RenriRio.Infrastructure.Email;

namespace RenriRio.Wpf.Controls;

internal sealed class ApplicationNoticeCard : Border
{
    public WrapPanel Actions { get; }
    public ApplicationNoticeCard(ApplicationNotice notice) : this(notice, CultureInfo.CurrentUICulture) { }

    internal ApplicationNoticeCard(ApplicationNotice notice, bool arabic)
        : this(notice, CultureInfo.GetCultureInfo(arabic ? "ar-EG" : "en-US")) { }

    private ApplicationNoticeCard(ApplicationNotice notice, CultureInfo culture)
    {
        // Parses a hex string into a new brush on every call.
        static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
        Actions = new WrapPanel();
        // Kinds not listed here, null included, fall back to the Info icon; for example
        // "email-error" yields the Error icon with accent #964456 on background #F9EEF1.
        var (icon, accent, soft) = notice.Kind switch
        {
            "export" or "email" => (EngineeringIconKind.Success, "#247453", "#EAF5EF"),
            "update-error" or "email-error" => (EngineeringIconKind.Error, "#964456", "#F9EEF1"),
            "critical" => (EngineeringIconKind.Warning, "#88621F", "#FAF3E7"),
            "update" => (EngineeringIconKind.Refresh, "#315E97", "#EDF3FB"),
            _ => (EngineeringIconKind.Info, "#526885", "#EEF2F7")
        };
        Background = Brushes.White;
        BorderBrush = Brush("#D9E2ED");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(9);
        Padding = new Thickness(12, 10, 12, 9);
        Margin = new Thickness(4, 5, 4, 4);
        Effect = new DropShadowEffect { BlurRadius = 5, ShadowDepth = 1, Opacity = .12 };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new Border
        {
            Width = 26, Height = 26, VerticalAlignment = VerticalAlignment.Top,
            Background = Brush(soft), CornerRadius = new CornerRadius(7), Margin = new Thickness(0, 0, 9, 0),
            Child = new EngineeringIcon { Kind = icon, Foreground = Brush(accent), Width = 16, Height = 16 }
        });
        var content = new StackPanel();
        Grid.SetColumn(content, 1);
        // Unread notices get SemiBold titles and read ones Medium, so unread items stand out.
        content.Children.Add(new TextBlock { Text = notice.Title, TextWrapping = TextWrapping.Wrap, FontSize = 13, FontWeight = notice.Read ? FontWeights.Medium : FontWeights.SemiBold, Foreground = Brush("#1D304A") });
        content.Children.Add(new TextBlock { Text = notice.Body, TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brush("#506177"), Margin = new Thickness(0, 3, 0, 4) });
        // The "g" pattern gives the culture's short date followed by its short time.
        content.Children.Add(new TextBlock { Text = notice.At.ToLocalTime().ToString("g", culture), FontSize = 10, Foreground = Brush("#66778A") });
        // Actions sits last, below the timestamp.
        content.Children.Add(Actions);
        grid.Children.Add(content);
        Child = grid;
    }
}

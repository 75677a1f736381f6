/*
 * A two-option English/Arabic toggle whose SelectedLanguage dependency property slides a highlight
 * under the chosen button. Button clicks set the property and then raise LanguageSelected. A
 * property change animates the highlight, while Loaded, SizeChanged and PrepareForPresentation
 * snap it into place. UpdateVisual derives the highlight offset from the control's width and
 * recolors both button labels. IsSelectionVisualCurrent reports whether the highlight already sits
 * at that offset.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf;

public partial class LanguageSegmentedControl : UserControl
{
    /// <summary>
    /// Two-way by default so a binding receives the language picked by a click; WPF calls
    /// OnLanguageChanged only when the value really changes.
    /// </summary>
    public static readonly DependencyProperty SelectedLanguageProperty = DependencyProperty.Register(
        nameof(SelectedLanguage),
        typeof(AppLanguage),
        typeof(LanguageSegmentedControl),
        new FrameworkPropertyMetadata(AppLanguage.English, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnLanguageChanged));

    public LanguageSegmentedControl()
    {
        InitializeComponent();
        Loaded += (_, _) => UpdateVisual(false);
        SizeChanged += (_, _) => UpdateVisual(false);
    }

    public AppLanguage SelectedLanguage
    {
        get => (AppLanguage)GetValue(SelectedLanguageProperty);
        set => SetValue(SelectedLanguageProperty, value);
    }

    public event EventHandler<AppLanguage>? LanguageSelected;

    private static void OnLanguageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((LanguageSegmentedControl)d).UpdateVisual(true);
    }

    private void English_Click(object sender, RoutedEventArgs e) => Select(AppLanguage.English);
    private void Arabic_Click(object sender, RoutedEventArgs e) => Select(AppLanguage.Arabic);

    private void Select(AppLanguage language)
    {
        if (SelectedLanguage != language)
        {
            SelectedLanguage = language;
        }

        // Raised even when the language was already selected, so listeners also hear repeat
        // clicks, and it fires after the property is set.
        LanguageSelected?.Invoke(this, language);
    }

    private void UpdateVisual(bool animate)
    {
        // Returns early while the named template elements are not yet available.
        if (SelectionTranslate is null || EnglishButton is null || ArabicButton is null)
        {
            return;
        }

        // With ActualWidth 237 this gives (237 − 6 − 31) / 2 = 100, so Arabic sits at X = 100;
        // Math.Max keeps the width at 0 below 37.
        var buttonWidth = Math.Max(0, (ActualWidth - 6d - 31d) / 2d);
        var target = SelectedLanguage == AppLanguage.Arabic ? buttonWidth : 0d;
        EnglishButton.Foreground = SelectedLanguage == AppLanguage.English ? Brushes.White : new SolidColorBrush(Color.FromRgb(8, 36, 74));
        ArabicButton.Foreground = SelectedLanguage == AppLanguage.Arabic ? Brushes.White : new SolidColorBrush(Color.FromRgb(8, 36, 74));

        if (!animate || !IsLoaded || !IsVisible)
        {
            // The held animation must be cleared first, or its HoldEnd value would keep overriding
            // the local X set next.
            SelectionTranslate.BeginAnimation(TranslateTransform.XProperty, null);
            SelectionTranslate.X = target;
            return;
        }

        SelectionTranslate.BeginAnimation(
            TranslateTransform.XProperty,
            new DoubleAnimation(target, TimeSpan.FromMilliseconds(190))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            },
            HandoffBehavior.SnapshotAndReplace);
    }

    internal void PrepareForPresentation()
    {
        UpdateVisual(animate: false);
    }

    /// <summary>
    /// Repeats UpdateVisual's offset formula; X reads the animated value, so this stays false until
    /// an animation ends, and 0.01 absorbs rounding.
    /// </summary>
    internal bool IsSelectionVisualCurrent =>
        Math.Abs(SelectionTranslate.X - (SelectedLanguage == AppLanguage.Arabic
            ? Math.Max(0, (ActualWidth - 6d - 31d) / 2d)
            : 0d)) < 0.01;
}

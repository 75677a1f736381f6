/*
 * Shows a modal summary of an export plan before the workbook is written. It lists counts, the
 * project profile and the target path, then up to 300 items whose match was not accepted
 * automatically. The caller reads the outcome from DialogResult and ReviewItemId. True means
 * export, false with an Id means open that item's review, and false with no Id means cancel.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriRio.Core.Analysis;
using RenriRio.Infrastructure.Export.IndustrialQs;

namespace RenriRio.Wpf.Controls;

/// <summary>
/// Summarises an Excel export before it runs. Opening a selected review row
/// returns its item so the caller can show the Analysis review.
/// </summary>
internal sealed class QsExportReviewWindow : Window
{
    /// <summary>
    /// Only the open-review button sets this; it stays null after Cancel or Export.
    /// </summary>
    public Guid? ReviewItemId { get; private set; }

    public QsExportReviewWindow(QsExportPlan plan, string path, bool arabic)
    {
        // Picks the Arabic or English text from each pair according to the constructor's flag.
        string T(string en, string ar) => arabic ? ar : en;
        Title = T("Excel export review", "مراجعة تصدير Excel");
        Width = 790;
        Height = 650;
        MinWidth = 620;
        MinHeight = 450;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;
        Foreground = Brushes.MidnightBlue;
        // Right-to-left layout mirrors the whole window, including the button row, when Arabic is
        // chosen.
        FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        StackPanel root = new() { Margin = new Thickness(24) };
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(new TextBlock
        {
            Text = Title,
            FontSize = 23,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 12)
        });
        QsProjectProfile profile = plan.Project.QsProfile;
        // The final entry, the export path, is shown as given without translation.
        foreach (string line in new[]
        {
            T($"Mechanical: {plan.Mechanical:N0} · Electrical: {plan.Electrical:N0}",
                $"الميكانيكا: {plan.Mechanical:N0} · الكهرباء: {plan.Electrical:N0}"),
            T($"Matched analyses: {plan.Analyses.Count:N0} · Duplicates removed: {plan.DuplicatesRemoved:N0}",
                $"التحليلات المطابقة: {plan.Analyses.Count:N0} · التكرارات المستبعدة: {plan.DuplicatesRemoved:N0}"),
            T($"Review: {plan.Review:N0} · Unmatched: {plan.Unmatched:N0}",
                $"تحتاج مراجعة: {plan.Review:N0} · غير مطابقة: {plan.Unmatched:N0}"),
            T($"Language: {profile.Language} · Country: {profile.Country} · Currency: {plan.Project.PricingCurrency}",
                $"اللغة: {profile.Language} · البلد: {profile.Country} · العملة: {plan.Project.PricingCurrency}"),
            T("Code profile: " + profile.CodeProfile + " · Edition: " + profile.CodeEdition,
                "الكود: " + profile.CodeProfile + " · الإصدار: " + profile.CodeEdition),
            path
        })
        {
            root.Children.Add(new TextBlock
            {
                Text = line,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Margin = new Thickness(0, 4, 0, 6)
            });
        }
        // Take(300) caps only the list; the counts above still show the plan's totals.
        QsExportItem[] impactedReviews = [.. plan.Items.Where(x =>
            x.Match.State != AnalysisMatchState.AutomaticAccepted).Take(300)];
        ListBox list = new()
        {
            ItemsSource = impactedReviews,
            DisplayMemberPath = nameof(QsExportItem.Item) + "." + nameof(QsExportItem.Item.TenderVariant),
            SelectedIndex = impactedReviews.Length == 0 ? -1 : 0,
            MaxHeight = 150,
            Margin = new Thickness(0, 10, 0, 10)
        };
        root.Children.Add(list);

        WrapPanel actions = new() { HorizontalAlignment = HorizontalAlignment.Right };
        root.Children.Add(actions);
        // Buttons are appended to the wrap panel in call order, giving Cancel, then Open review
        // when present, then Export.
        void Action(string title, bool primary, Action run)
        {
            Button button = new()
            {
                Content = title,
                Style = TenderWorkspaceUi.Style(primary ? "TenderPrimaryButton" : "TenderButton"),
                Margin = new Thickness(4)
            };
            button.Click += (_, _) => run();
            actions.Children.Add(button);
        }
        Action(T("Cancel", "إلغاء"), false, () => DialogResult = false);
        // The review button is added only when at least one item needs review.
        if (impactedReviews.Length != 0)
        {
            Action(T("Open selected Analysis review", "فتح مراجعة التحليل المحدد"), false, () =>
            {
                // If no row is selected, the Id stays null and closing behaves like Cancel.
                ReviewItemId = (list.SelectedItem as QsExportItem)?.Item.Id;
                // Setting DialogResult closes a window shown with ShowDialog.
                DialogResult = false;
            });
        }
        Action(T("Export workbook", "تصدير المصنف"), true, () => DialogResult = true);
    }
}

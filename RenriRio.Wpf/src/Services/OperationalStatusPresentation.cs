/*
 * Turns a raw status line and its detail into what a status bar shows: a short localised label, an
 * optional hint, the full text for a tooltip and a tone that picks the colour. Create tests the
 * status against keyword rules in a fixed order, so an earlier rule wins over a later one.
 * OperationalStatusUi turns the tone into a shared frozen brush and writes all three values to a
 * TextBlock.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenriRio.Wpf.Services;

public sealed record OperationalStatusPresentation(
    string Label,
    string Hint,
    string Details,
    OperationalTone Tone)
{
    /// <summary>
    /// Label and hint are joined with a middle dot, for example "Save failed · View details"; an
    /// empty hint shows only the label.
    /// </summary>
    public string Text => Hint.Length == 0 ? Label : $"{Label} · {Hint}";
    /// <summary>
    /// Any tone other than Success, Warning or Error, including Processing, falls to the blue
    /// default.
    /// </summary>
    public string Color => Tone switch
    {
        OperationalTone.Success => "#16835D",
        OperationalTone.Warning => "#946200",
        OperationalTone.Error => "#B32636",
        _ => "#0861C5",
    };

    public static OperationalStatusPresentation Create(
        string status,
        string detail,
        bool busy,
        bool arabic,
        OperationalTone? explicitTone = null)
    {
        // Nulls become empty strings, so the keyword checks below never throw; the tooltip text
        // joins status and detail on separate lines.
        status = (status ?? "").Trim();
        detail = (detail ?? "").Trim();
        string details = status + (detail.Length == 0 ? "" : "\n" + detail);
        string label = status;
        string hint = "";
        // Without an explicit tone, the enum's zero value remains if no rule below assigns one.
        OperationalTone tone = explicitTone.GetValueOrDefault();
        // Order changes are recognised from detail rather than status, and only by a
        // case-sensitive prefix.
        bool orderSaved = detail.StartsWith("Order updated", StringComparison.Ordinal)
            || detail.StartsWith("Breakdown order updated", StringComparison.Ordinal)
            || detail.StartsWith("تم تحديث الترتيب", StringComparison.Ordinal)
            || detail.StartsWith("تم تعديل ترتيب", StringComparison.Ordinal);

        // Validation statuses show the detail itself as the label and return early, so they skip
        // the warning check at the end.
        if (AnyExact("Combine validation", "Input validation"))
        {
            return new OperationalStatusPresentation(detail, "", details, OperationalTone.Warning);
        }

        // Combine and consolidation results return as success before any failure keyword is
        // checked.
        if (Any("Combined ", "تم دمج ", "Consolidated ", "تم فك مجموعة"))
        {
            return new OperationalStatusPresentation(
                T("Items combined / updated", "تم دمج / تحديث البنود"),
                "",
                details,
                OperationalTone.Success);
        }

        // Failures are checked before busy, so an error reported while work is running stays red.
        // For example, "Export failed: disk full" matches "failed" and then "export", so it
        // becomes "Export failed".
        if (explicitTone.GetValueOrDefault() == OperationalTone.Error || AnyExact("Needs attention", "Breakdown input needs attention")
            || Any("failed", "failure", "error", "فشل", "تعذر"))
        {
            label = Any("export", "تصدير") ? T("Export failed", "فشل التصدير")
                : Any("save", "حفظ") ? T("Save failed", "فشل الحفظ")
                : T("Operation failed", "فشل التنفيذ");
            hint = T("View details", "راجع التفاصيل");
            tone = OperationalTone.Error;
        }
        else if (busy || explicitTone.GetValueOrDefault() == OperationalTone.Processing)
        {
            label = T("Processing…", "جارٍ المعالجة…");
            tone = OperationalTone.Processing;
        }
        else if (AnyExact("Unsaved changes", "تغييرات غير محفوظة")
            || (orderSaved && (AnyExact("Ready", "جاهز") || Any("breakdown item(s) selected"))))
        {
            label = orderSaved ? T("Order updated", "تم تحديث الترتيب") : T("Unsaved changes", "تغييرات غير محفوظة");
            hint = T("Save changes", "احفظ التغييرات");
            tone = OperationalTone.Success;
        }
        else if (explicitTone.GetValueOrDefault() == OperationalTone.Warning || Any(
            "warning", "needs review", "requires review", "Partial import",
            "cancelled", "canceled", "تحذير", "يحتاج مراجعة", "أُلغي", "أُلغيت"))
        {
            tone = OperationalTone.Warning;
            if (Any("cancelled", "canceled", "أُلغي", "أُلغيت")) label = T("Cancelled", "تم الإلغاء");
            if (Any("Partial import")) { label = T("Import incomplete", "الاستيراد غير مكتمل"); hint = T("View details", "راجع التفاصيل"); }
        }
        else if (AnyExact("Ready", "جاهز", "Project restored", "Project opened", "Automation setup ready"))
        {
            label = T("Ready", "جاهز");
            tone = OperationalTone.Success;
        }
        else if (AnyExact("Project saved", "Changes saved", "تم حفظ التغييرات", "Price Analysis saved", "تم حفظ تحليل السعر",
            "Engineer decision saved", "تم حفظ القرار الهندسي"))
        {
            label = T("Changes saved", "تم حفظ التغييرات");
            tone = OperationalTone.Success;
        }
        else if (Any("exported", "export complete", "تم التصدير", "تم تصدير", "اكتمل التصدير"))
        {
            label = T("Export complete", "اكتمل التصدير");
            tone = OperationalTone.Success;
        }
        else if (AnyExact("Automation complete") || Any("import complete", "imported successfully", "scan complete", "اكتمل الاستيراد"))
        {
            label = T("Import complete", "اكتمل الاستيراد");
            tone = OperationalTone.Success;
        }
        else if (AnyExact("Knowledge links updated", "Breakdown rebuilt", "Analysis complete", "اكتمل التحليل"))
        {
            label = T("Analysis complete", "اكتمل التحليل");
            tone = OperationalTone.Success;
        }
        else if (AnyExact("No changes", "No new BOQs to import", "لا توجد تغييرات"))
        {
            label = T("No changes", "لا توجد تغييرات");
            tone = OperationalTone.Success;
        }
        else if (AnyExact("File ready", "الملف جاهز"))
        {
            label = T("File ready", "الملف جاهز");
            tone = OperationalTone.Success;
        }
        else if (status.StartsWith("Template ready", StringComparison.Ordinal) || status.StartsWith("القالب جاهز", StringComparison.Ordinal))
        {
            label = T("Template ready", "القالب جاهز");
            tone = OperationalTone.Success;
        }
        else if (AnyExact("Update available", "يتوفر تحديث")) label = T("Update available", "يتوفر تحديث");
        else if (AnyExact("Loading…", "Loading...", "جارٍ التحميل…")) { label = T("Loading…", "جارٍ التحميل…"); tone = OperationalTone.Processing; }

        // Any success whose detail mentions a warning is lowered to Warning with a review hint;
        // the earlier rules look only at status.
        if (tone == OperationalTone.Success && (detail.Contains("warning", StringComparison.OrdinalIgnoreCase) || detail.Contains("تحذير", StringComparison.Ordinal)))
        {
            tone = OperationalTone.Warning;
            hint = T("Review warnings", "راجع التحذيرات");
        }

        return new OperationalStatusPresentation(label, hint, details, tone);

        string T(string en, string ar) => arabic ? ar : en;
        // Any is a case-insensitive substring test on status and AnyExact a case-insensitive
        // whole-string test; neither looks at detail.
        bool Any(params string[] terms) => terms.Any(term => status.Contains(term, StringComparison.OrdinalIgnoreCase));
        bool AnyExact(params string[] terms) => terms.Any(term => status.Equals(term, StringComparison.OrdinalIgnoreCase));
    }
}

internal static class OperationalStatusUi
{
    /// <summary>
    /// Only declared enum members have entries, so a tone cast from an undeclared value throws
    /// here.
    /// </summary>
    internal static System.Windows.Media.Brush Brush(OperationalTone tone) => Brushes[tone];

    /// <summary>
    /// One brush per tone is built from Color through a throwaway presentation, so the colour
    /// values are defined in one place. Freezing makes each brush immutable and usable from any
    /// thread.
    /// </summary>
    private static readonly IReadOnlyDictionary<OperationalTone, System.Windows.Media.Brush> Brushes =
        Enum.GetValues<OperationalTone>().ToDictionary(tone => tone, tone =>
        {
            var brush = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(
                new OperationalStatusPresentation("", "", "", tone).Color)!;
            brush.Freeze();
            return (System.Windows.Media.Brush)brush;
        });

    internal static void Apply(System.Windows.Controls.TextBlock text, OperationalStatusPresentation status)
    {
        // Text and tooltip are assigned only when they differ, which avoids redundant property
        // changes when the same status is applied repeatedly.
        if (text.Text != status.Text) text.Text = status.Text;
        text.Foreground = Brush(status.Tone);
        if (!Equals(text.ToolTip, status.Details)) text.ToolTip = status.Details;
    }
}

/*
 * Maps stored application notices to a language-neutral message key with arguments, then renders
 * them in English or Arabic. Describe prefers a notice's structured Message. Otherwise it
 * recognises older notices by matching their saved title and body against the copy table and a few
 * known shapes, and falls back to a generic key. Render calls Describe, looks the key up in the
 * same table and formats the chosen language's title and body, so a notice saved in one language
 * can be shown in the other.
 */
using System.Collections.Generic;
using System.Globalization;
using RenriRio.Infrastructure.Email;

namespace RenriRio.Wpf.Services;

internal static class NoticeLocalization
{
    /// <summary>
    /// Fixed copy for one key; a body may hold {0} for the argument and {1} for the detail that
    /// Render passes.
    /// </summary>
    private sealed record Copy(string EnglishTitle, string ArabicTitle, string EnglishBody, string ArabicBody);
    /// <summary>
    /// Keys are compared ordinally. Every key Describe can return is present here, which is why
    /// Render can index the table without checking first. Several entries share a title, so the
    /// body or the notice kind decides between them.
    /// </summary>
    private static readonly Dictionary<string, Copy> Messages = new(StringComparer.Ordinal)
    {
        ["export.done"] = new("Export completed", "اكتمل التصدير", "Your requested export has finished.", "اكتمل التصدير المطلوب."),
        ["export.failed"] = new("Export needs attention", "التصدير يحتاج إلى مراجعة", "Review the export workspace for details. Your source files are unchanged.", "راجع مساحة التصدير للتفاصيل. لم تتغير ملفات المصادر."),
        ["save.failed"] = new("Project save failed", "فشل حفظ المشروع", "Your latest changes could not be saved. Review the application warning before closing.", "تعذر حفظ أحدث التغييرات. راجع تحذير التطبيق قبل الإغلاق."),
        ["mail.accepted"] = new("RFQ accepted for sending", "تم قبول إرسال طلب الأسعار", "{0}", "{0}"),
        ["mail.failed"] = new("RFQ sending failed", "فشل إرسال طلب الأسعار", "{0}", "{0}"),
        ["mail.reply"] = new("New RFQ Reply Received", "وصلك رد جديد على طلب عرض سعر", "A supplier has replied to your RFQ.\n{0} · {1}", "فيه مورد رد على طلب عرض السعر اللي بعتّه.\n{0} · {1}"),
        ["update.available"] = new("New update available", "تحديث جديد متاح", "MEP RalviNo {0} is available. A newer version is ready to install.", "يتوفر إصدار جديد من MEP RalviNo {0}. يمكنك تنزيله وتثبيته الآن."),
        ["update.unavailable"] = new("Update service unavailable", "خدمة التحديث غير متاحة", "The release service could not be reached. You can check again in Settings.", "تعذّر الوصول إلى خدمة الإصدارات. يمكنك إعادة المحاولة من الإعدادات."),
        ["update.download-incomplete"] = new("Update download incomplete", "لم يكتمل تنزيل التحديث", "The download did not finish. Check your connection and available disk space, then try again.", "لم يكتمل التنزيل. راجع الاتصال والمساحة المتاحة على القرص ثم أعد المحاولة."),
        ["update.timing"] = new("Update information needs refreshing", "يلزم تحديث بيانات الإصدار", "The signed release information is outside its validity period. Check the device clock and try again later.", "معلومات الإصدار الموقّعة خارج فترة صلاحيتها. راجع ساعة الجهاز وحاول مجددًا لاحقًا."),
        ["update.rejected"] = new("Update verification failed", "فشل التحقق من التحديث", "{0}", "{0}"),
        ["demo.export"] = new("Export completed", "اكتمل التصدير", "Demo · The sample export has finished.", "مثال تجريبي · اكتمل تصدير الملف."),
        ["demo.update"] = new("Verified update available", "يتوفر تحديث موثّق", "Demo · Sample notice only. No installer is offered.", "مثال تجريبي لعرض الإشعار فقط."),
        ["demo.info"] = new("Import summary ready", "ملخص الاستيراد جاهز", "Demo · Review the detected workbooks.", "مثال تجريبي · يمكنك مراجعة الملفات المكتشفة."),
        ["demo.warning"] = new("Review required", "مراجعة التصنيف مطلوبة", "Demo · Two workbooks need classification review.", "مثال تجريبي · يُرجى مراجعة تصنيف ملفين."),
        ["demo.error"] = new("Update verification failed", "فشل التحقق من التحديث", "Demo · A modified package was blocked.", "مثال تجريبي · تم حظر حزمة معدّلة."),
        ["legacy.original"] = new("Earlier notification", "إشعار سابق", "A translation is unavailable for this saved message. View details to read the original.", "لا تتوفر ترجمة لهذه الرسالة المحفوظة. يمكنك قراءة النص الأصلي في التفاصيل."),
    };

    internal static NoticeMessage Describe(ApplicationNotice notice)
    {
        // A structured message wins, but a key this table does not know is treated like an
        // unrecognised old notice rather than passed through.
        if (notice.Message is { } message)
            return message.Key is not null && Messages.ContainsKey(message.Key)
                ? message : new("legacy.original");
        // The title must equal an entry's English or Arabic title. A title match with a different
        // body keeps scanning, since other entries may share that title.
        foreach ((string key, Copy copy) in Messages)
        {
            if (notice.Title != copy.EnglishTitle && notice.Title != copy.ArabicTitle)
                continue;
            if (notice.Body == copy.EnglishBody || notice.Body == copy.ArabicBody)
                return new(key);
            // Mail entries carry free text in their body, so any body under a matching title is
            // accepted as the argument.
            if (key is "mail.accepted" or "mail.failed")
            {
                // A self-test marker is stripped and kept as a flag so Render can re-add it in the
                // display language; for example, "Sent · Test to self" gives the argument "Sent"
                // with Test set.
                foreach (string testSuffix in new[] { " · Test to self", " · اختبار لنفسي" })
                    if (notice.Body.EndsWith(testSuffix, StringComparison.Ordinal))
                        return new(key, notice.Body[..^testSuffix.Length], Test: true);
                return new(key, notice.Body);
            }
        }

        // Older reply notices held the supplier in the title after a fixed prefix. The rest of the
        // title becomes the argument and the body becomes the detail.
        if (notice.Kind == "reply")
            foreach (string prefix in new[] { "Supplier reply — ", "رد مورد — " })
                if (notice.Title.StartsWith(prefix, StringComparison.Ordinal))
                    return new("mail.reply", notice.Title[prefix.Length..], Detail: notice.Body);
        // The prefix "update:" is seven characters, so "update:2.1.0" yields "2.1.0", and the
        // notice counts only if that parses as a Version. The body's version text after the
        // product-name prefix, such as "v2.1.0", is preferred when present.
        if (notice.Kind == "update" && notice.Id.StartsWith("update:", StringComparison.Ordinal) && Version.TryParse(notice.Id[7..], out _))
            return new("update.available", notice.Body.StartsWith("MEP RalviNo · v", StringComparison.Ordinal)
                ? notice.Body["MEP RalviNo · ".Length..] : notice.Id[7..]);
        // && binds tighter than ||, so this accepts any update-error notice, or a critical one
        // whose id starts with the rejection prefix. In both cases the title must be the
        // verification-failed title.
        if ((notice.Kind == "update-error" || notice.Kind == "critical" && notice.Id.StartsWith("update-rejected:", StringComparison.Ordinal))
            && notice.Title is "Update verification failed" or "فشل التحقق من التحديث")
        {
            // A trailing " (code)" is read as a failure code. For "Blocked (bad_hash)", open
            // points at the space, and the slice from open+2 up to the final character yields
            // "bad_hash".
            int open = notice.Body.LastIndexOf(" (", StringComparison.Ordinal);
            if (open >= 0 && notice.Body.EndsWith(')'))
            {
                string code = notice.Body[(open + 2)..^1];
                // Only a code of 1 to 95 ASCII letters, digits or underscores is accepted. The
                // timing code gets its own entry with no argument.
                if (code.Length is > 0 and < 96 && code.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
                    return code == "metadata_expired_or_future"
                        ? new("update.timing") : new("update.rejected", code);
            }
            // Without a code, only the exact default rejection body in either language maps here;
            // anything else falls through to the generic entry.
            if (notice.Body is "The unverified update was blocked. Your installation is unchanged." or "تم حظر التحديث غير الموثّق. لم يتغير تثبيتك.")
                return new("update.rejected");
        }
        return new("legacy.original");
    }

    internal static ApplicationNotice Render(ApplicationNotice notice, bool arabic)
    {
        // Describe only returns keys present in the table, so the indexer below does not throw for
        // any notice.
        NoticeMessage message = Describe(notice);
        Copy copy = Messages[message.Key];
        string detail = message.Argument;
        // Describe stripped the self-test marker, so it is appended again here in the display
        // language.
        if (message.Test) detail += arabic ? " · اختبار لنفسي" : " · Test to self";
        // A rejection with no code gets the default sentence. With a code, the text is
        // DescribeFailure's result followed by " (code)", the exact shape Describe parses, so
        // describing the rendered notice again gives back the same key and code.
        if (message.Key == "update.rejected") detail = string.IsNullOrEmpty(detail)
            ? arabic ? "تم حظر التحديث غير الموثّق. لم يتغير تثبيتك." : "The unverified update was blocked. Your installation is unchanged."
            : RenriRio.Wpf.Updates.CustomerUpdateAgent.DescribeFailure(detail, arabic) + " (" + detail + ")";
        // Culture only affects how format arguments are rendered; no title has a placeholder, so
        // detail has no effect on titles.
        CultureInfo culture = CultureInfo.GetCultureInfo(arabic ? "ar-EG" : "en-US");
        // The with expression produces a new notice that keeps every field of the stored one
        // except Title and Body.
        return notice with
        {
            Title = string.Format(culture, arabic ? copy.ArabicTitle : copy.EnglishTitle, detail),
            Body = string.Format(culture, arabic ? copy.ArabicBody : copy.EnglishBody, detail, message.Detail),
        };
    }
}

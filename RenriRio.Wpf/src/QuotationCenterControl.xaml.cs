/*
 * Turns English mail-sending error text into the message shown to the user inside the quotation
 * center control. MailError returns the input unchanged unless Ar is set. One full message is
 * matched exactly and passed to LocalizationService.Ui. Any other message is matched by substring
 * against a fixed table of Arabic replacements, and unknown text falls back to a prefixed copy of
 * the original error.
 */
using System; using System.Linq; using RenriRio.Wpf.Services;
namespace RenriRio.Wpf;
public sealed partial class QuotationCenterControl : System.Windows.Controls.UserControl {
    /// <summary>
    /// The error argument must not be null when Ar is set, because both the switch and
    /// error.Contains read it.
    /// </summary>
    private string MailError(string error) {
        // When Ar is false, the switch and the table are never reached, so the caller gets the
        // exact text it passed in.
        if (!Ar) return error;
        // The constant arm is an exact, case-sensitive match, so any change to that wording sends
        // it to the substring table instead. Table entries are tested in order with a
        // case-insensitive Contains, and the first hit wins. For example, "The attachment is
        // empty." matches "attachment is empty". If nothing matches, FirstOrDefault yields a
        // default tuple whose Item2 is null, so ?? appends the original error after the Lq prefix.
        return error switch {
            "Your Microsoft 365 organization requires administrator approval to send email from MEP RalviNo. Ask your Microsoft 365 administrator to approve the app, then reconnect." => LocalizationService.Ui(error),
            _ => new[] {
                ("This message is already being submitted","جارٍ إرسال هذه الرسالة بالفعل. انتظر النتيجة."),
                ("This draft or RFQ was deleted or cancelled","تم حذف المسودة أو إلغاء طلب الأسعار."),
                ("This supplier is excluded","هذا المورد مستبعد من دفعة الإرسال. الإرسال المباشر للعناوين المدخلة يدويًا مستقل."),
                ("This draft uses manual recipients","تستخدم هذه المسودة عناوين يدوية؛ استخدم إرسال مباشر بدلًا من دفعة الموردين."),
                ("Select a supplier before batch","اختر موردًا قبل إرسال دفعة الموردين."),
                ("disabled or marked Do Not Contact","جهة اتصال المورد معطلة أو محددة بعدم التواصل."),
                ("Enter the direct recipient explicitly","أدخل عنوان المستلم صراحة لاستخدام الإرسال المباشر."),
                ("Enter valid email addresses in To","أدخل عناوين بريد صحيحة في حقل إلى."),
                ("An email address in To, CC or BCC is invalid","يوجد عنوان غير صحيح في إلى أو نسخة أو نسخة مخفية."),
                ("Email subject and body are required","يجب إدخال موضوع الرسالة ونصها."),
                ("Competing vendor addresses","يجب إرسال رسائل مستقلة للموردين المتنافسين."),
                ("Review the visible recipients","راجع المستلمين الظاهرين وطلب الأسعار قبل الإرسال."),
                ("not associated with the current RFQ groups","المسودة غير مرتبطة بمجموعات طلب الأسعار الحالية. أعد إنشاء الطلب."),
                ("RFQ attachment is required","مرفق طلب الأسعار مطلوب. استخدم إضافة مرفق طلب الأسعار."),
                ("no longer available","ملف المرفق غير موجود. أعد إضافته أو أنشئ مرفق طلب الأسعار."),
                ("attachment is empty","ملف المرفق فارغ. أضف ملفًا صحيحًا."),
                ("Attachment integrity has not been recorded","لا يوجد سجل للتحقق من سلامة المرفق. احذفه من قائمة المرفقات ثم أضفه مجددًا."),
                ("attachment changed after","تغير ملف المرفق بعد اختياره أو إنشائه. راجعه ثم أعد إضافته؛ لن يتم استبداله تلقائيًا."),
                ("belongs to another draft or RFQ","المرفق مرتبط بمسودة أو طلب آخر. أنشئ المرفق الصحيح."),
                ("RFQ items changed after attachment generation","تغيرت بنود طلب الأسعار بعد إنشاء المرفق. أعد إنشاء المرفق."),
                ("Selected BOQ items changed","تغيرت بنود جدول الكميات المختارة. أعد إنشاء طلب الأسعار."),
                ("workbook is corrupted","ملف طلب الأسعار تالف. أنشئ المرفق مجددًا."),
                ("reconnected before sending","يجب إعادة ربط حساب Microsoft قبل الإرسال."),
                ("Connect a Microsoft email account","اربط حساب بريد Microsoft قبل الإرسال."),
                ("active project changed","تغير المشروع النشط. أعد فتح المسودة قبل الإرسال."),
                ("Select an email draft","اختر مسودة بريد قبل الإرسال."),
                ("No RFQ batch is ready","لا توجد دفعة طلب أسعار جاهزة."),
                ("No included supplier drafts", "لا توجد مسودات موردين مشمولة جاهزة. استخدم إرسال مباشر للمسودات اليدوية.")
            }.FirstOrDefault(t=>error.Contains(t.Item1,StringComparison.OrdinalIgnoreCase)).Item2 ?? Lq("Provider / file error: ","خطأ من مزود البريد أو الملف: ")+error
        };
    }
}

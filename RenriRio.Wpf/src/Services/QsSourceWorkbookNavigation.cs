using System.IO;
using System.Runtime.InteropServices;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Workbooks;

namespace RenriRio.Wpf.Services;

/// <summary>Explicit, user-selected live WPS navigation for immutable QS source references. Opens only the original embedded file read-only on its own STA thread and never writes or saves it.</summary>
internal static class QsSourceWorkbookNavigation
{
    internal static Task<(bool Opened, string Message)> OpenAsync(SourceOccurrence source, bool arabic)
    {
        // Picks the English or Arabic text for every message this method reports.
        string N(string en, string ar) => arabic ? ar : en;
        if (!File.Exists(source.SourceFile)) return Task.FromResult(((bool, string))(false, N("Original source is unavailable. The stored reference is preserved.", "المصدر الأصلي غير متاح. تم الاحتفاظ بمرجع المصدر.")));
        // Manual additions and references without a sheet or a positive row have no spreadsheet
        // location to jump to.
        if (source.SourceRow <= 0 || string.IsNullOrWhiteSpace(source.SourceSheet) || source.ManualAdditionId.HasValue) return Task.FromResult(((bool, string))(false, N("An exact source worksheet/row is not available.", "لا يتوفر مرجع دقيق لورقة وصف المصدر.")));
        // Continuations run asynchronously so an awaiting caller never resumes on this STA thread,
        // which still has cleanup to do in finally.
        var completion = new TaskCompletionSource<(bool Opened, string Message)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            dynamic? app = null; dynamic? workbooks = null; dynamic? workbook = null; dynamic? worksheet = null; dynamic? cell = null;
            bool success = false; bool freshSession = false;
            try
            {
                // Re-validate the exact embedded file's immutable content fingerprint before the explicit WPS session.
                if (source.SourceFileFingerprint.Length == 64 && source.SourceFileFingerprint.All(Uri.IsHexDigit)
                    && !CanonicalMepItemEngine.SourceFileFingerprint(source.SourceFile).Equals(source.SourceFileFingerprint, StringComparison.OrdinalIgnoreCase))
                    throw new IOException(N("The source changed after import; exact navigation has been stopped.", "تغير المصدر بعد الاستيراد؛ تم إيقاف الانتقال المباشر."));
                var progID = Type.GetTypeFromProgID("ket.Application") ?? throw new InvalidOperationException(N("WPS automation is unavailable.", "تكامل WPS غير متاح."));
                app = Activator.CreateInstance(progID)!;
                workbooks = app.Workbooks;
                // Only a session with no open workbooks counts as one this call started; finally
                // quits WPS only in that case, so a user's running instance is never closed.
                freshSession = workbooks.Count == 0;
                if (!freshSession) throw new InvalidOperationException(N("WPS returned an existing workbook session; it has been left untouched. Use the read-only source preview.", "أعاد WPS جلسة بها ملفات مفتوحة؛ تُركت دون تغيير. استخدم معاينة المصدر للقراءة فقط."));
                app.AutomationSecurity = 3; // disable WPS macros/plugins while opening promoted .qs/user-selected files
                app.EnableEvents = false; app.DisplayAlerts = false;
                // Perform an explicitly read-only, separate-session open.
                workbook = workbooks.Open(Path.GetFullPath(source.SourceFile), 0, true);
                // Even when Open is asked for read-only, the result is checked before any
                // navigation happens.
                if (!workbook.ReadOnly) throw new IOException(N("The source could not be opened read-only.", "تعذر فتح المصدر للقراءة فقط."));
                worksheet = workbook.Worksheets[source.SourceSheet];
                // A description column of zero or less falls back to column 1, so the target is
                // always a valid A1 address such as "A12".
                var column = OpenXmlWorkbookProbeService.ColumnName(Math.Max(1, source.SourceDescriptionColumn));
                cell = worksheet.Range[column + source.SourceRow];
                worksheet.Activate();
                app.Goto(cell, true);
                // Keep the process open only because the user chose Open source. There is no save API and no write/delete/close operation.
                app.DisplayAlerts = true;
                app.Visible = true;
                // Set before returning so finally neither closes the workbook nor quits the
                // session the user is now viewing.
                success = true;
                completion.TrySetResult((true, N("Opened the exact worksheet and row in WPS, read-only.", "تم فتح الورقة والصف المحددين في WPS للقراءة فقط.")));
            }
            catch (Exception ex) { completion.TrySetResult((false, N("WPS exact navigation was unavailable. ", "تعذر الانتقال المباشر في WPS. ") + ex.Message)); }
            finally
            {
                // No save/close-with-save/delete API is used; a failed read-only workbook is closed without saving.
                if (!success && workbook is not null) { try { workbook.Close(false); } catch (Exception ex) { _ = ex; /* A failed read-only close is non-critical and never masks the navigation outcome. */ } }
                // Quit only a session this call started itself once it holds no workbooks; an existing session is left untouched.
                if (!success && freshSession && app is not null && workbooks is not null) { try { if (workbooks.Count == 0) app.Quit(); } catch (Exception ex) { _ = ex; /* Quitting an already-closed read-only WPS session is intentionally ignored. */ } }
                // Released innermost first, cell before app, so no child reference keeps the WPS
                // process alive after a failed open; after success the visible process stays with
                // the user.
                foreach (var comObj in new object?[] { cell, worksheet, workbook, workbooks, app })
                    if (comObj is not null && Marshal.IsComObject(comObj)) { try { _ = Marshal.FinalReleaseComObject(comObj); } catch (Exception ex) when (ex is ArgumentException or InvalidComObjectException) { _ = ex; } }
            }
        }) { IsBackground = true, Name = "MEPX QS read-only WPS navigation" };
        // COM automation of WPS is driven from an STA thread; the thread is a background thread so
        // it never keeps the app alive on exit.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}

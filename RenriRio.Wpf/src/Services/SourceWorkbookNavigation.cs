/*
 * Opens the worksheet cell recorded as an item's source in a visible, read-only Excel instance,
 * and reports the outcome as an (Opened, Message) pair instead of throwing. A missing file or an
 * incomplete sheet/row reference is answered at once. Otherwise a background STA thread drives
 * Excel through late-bound COM and completes a TaskCompletionSource. On success Excel stays open
 * for the user, and on failure the instance is quit. Either way the COM references held in the
 * thread's locals are released before it ends.
 */
using System.IO;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Workbooks;
using System.Runtime.InteropServices;

namespace RenriRio.Wpf.Services;

internal static class SourceWorkbookNavigation
{
    internal static Task<(bool Opened, string Message)> OpenAsync(SourceOccurrence source)
    {
        if (!File.Exists(source.SourceFile))
            return Task.FromResult((false, "Original source is unavailable: " + source.SourceFile));
        if (source.SourceRow <= 0 || string.IsNullOrWhiteSpace(source.SourceSheet))
            return Task.FromResult((false, "An exact worksheet/row reference is not available."));
        // Continuations run asynchronously, so awaiting code does not resume on the Excel thread
        // inside TrySetResult.
        var completion = new TaskCompletionSource<(bool Opened, string Message)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            dynamic? excel = null;
            dynamic? workbook = null;
            dynamic? workbooks = null;
            dynamic? sheets = null;
            dynamic? sheet = null;
            dynamic? cell = null;
            var released = false;
            try
            {
                // The content check runs only when a 64-character hex fingerprint was stored. A
                // mismatch becomes a failed result through the catch below.
                if (source.SourceFileFingerprint.Length == 64 && source.SourceFileFingerprint.All(Uri.IsHexDigit) &&
                    !CanonicalMepItemEngine.SourceFileFingerprint(source.SourceFile).Equals(source.SourceFileFingerprint, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Source content changed since import. Review the current file preview; saved source provenance remains unchanged.");
                var excelType = Type.GetTypeFromProgID("Excel.Application");
                if (excelType is null) throw new InvalidOperationException("Microsoft Excel is not available; using the read-only source preview.");
                excel = Activator.CreateInstance(excelType);
                dynamic application = excel!;
                // These settings are applied before Workbooks.Open, so macros, events, alerts and
                // link prompts are controlled while the file loads.
                application.AutomationSecurity = 3;
                application.EnableEvents = false;
                application.DisplayAlerts = false;
                application.AskToUpdateLinks = false;
                workbooks = application.Workbooks;
                workbook = workbooks.Open(Path.GetFullPath(source.SourceFile), UpdateLinks: 0, ReadOnly: true, IgnoreReadOnlyRecommended: true, AddToMru: false);
                sheets = workbook.Worksheets;
                sheet = sheets[source.SourceSheet];
                // A description column of zero or less falls back to column 1; for example, -3
                // becomes 1.
                var originalColumn = OpenXmlWorkbookProbeService.ColumnName(Math.Max(1, source.SourceDescriptionColumn));
                cell = sheet.Range[originalColumn + source.SourceRow];
                sheet.Activate();
                application.Goto(cell, true);
                application.DisplayAlerts = true;
                application.Visible = true;
                application.UserControl = true;
                // Marks Excel as handed to the user, so the finally block skips Quit while still
                // releasing the COM references.
                released = true;
                completion.TrySetResult((true, "Opened exact source read-only."));
            }
            catch (Exception ex)
            {
                completion.TrySetResult((false, "Excel navigation was unavailable. " + ex.Message));
            }
            finally
            {
                if (!released && excel is not null)
                {
                    try { excel.Quit(); } catch (Exception) { }
                }
                // References are released from the cell outward to the application. Release errors
                // are swallowed so one stale object does not stop the rest.
                foreach (var comObject in new object?[] { cell, sheet, sheets, workbook, workbooks, excel })
                {
                    if (comObject is not null && Marshal.IsComObject(comObject))
                    {
                        try { Marshal.FinalReleaseComObject(comObject); }
                        catch (ArgumentException) { }
                        catch (InvalidComObjectException) { }
                    }
                }
            }
        })
        { IsBackground = true, Name = "MEPX read-only source navigation" };
        // Excel COM automation needs a single-threaded apartment. Because the thread is a
        // background thread, it does not keep the process alive.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}

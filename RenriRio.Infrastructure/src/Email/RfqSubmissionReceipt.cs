/*
 * Guards one RFQ send against duplicates with a small ASCII state file per key, held with
 * FileShare.None so a concurrent open of the same key fails. Unless a resend is explicit, it
 * refuses when the prior state is "accepted" or any non-empty state other than "declined", then
 * records "submitting".
 */
using System.Text;
using RenriRio.Core.Procurement;

namespace RenriRio.Infrastructure.Email;

internal sealed class RfqSubmissionReceipt : IDisposable
{
    private readonly FileStream file;
    public RfqSubmissionReceipt(string folder, string key, bool explicitResend)
    {
        Directory.CreateDirectory(folder);
        file = new FileStream(Path.Combine(folder, key + ".receipt"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            // leaveOpen is true, so disposing the reader keeps the file open for Write.
            using var reader = new StreamReader(file, Encoding.ASCII, false, 128, true);
            var prior = reader.ReadToEnd();
            if (!explicitResend && prior == "accepted") throw new RfqDuplicateSubmissionException();
            if (!explicitResend && prior.Length > 0 && prior != "declined") throw new RfqSubmissionUncertainException();
            Write("submitting");
        }
        catch { file.Dispose(); throw; }
    }
    public void Write(string state)
    {
        // Truncating at the new position removes the tail of a longer earlier state. Flush(true)
        // forces the bytes to disk.
        file.Position = 0; file.Write(Encoding.ASCII.GetBytes(state)); file.SetLength(file.Position); file.Flush(true);
    }
    public void Dispose() => file.Dispose();
}

public sealed class RfqSubmissionUncertainException : InvalidOperationException
{ public RfqSubmissionUncertainException() : base("Microsoft acceptance is unconfirmed. Check Sent Items before resending.") { } }

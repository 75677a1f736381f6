
namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Writes Tender Rates into a generated copy of a BOQ workbook and returns the resulting rate links.
/// Legacy .xls copies are handled headlessly; other workbooks are processed on a dedicated STA thread
/// for the required COM work. The source workbook is never used as the target.
/// </summary>
internal static partial class LegacyExcelRateLinker
{
    internal static IReadOnlyList<ManagedBoqRateLink> Apply(string source, string copy,
        IReadOnlyList<Patch> patches, CancellationToken token)
    {
        // Paths are normalised first, so relative or differently cased spellings of the source
        // file are still refused.
        if (Path.GetFullPath(source).Equals(Path.GetFullPath(copy), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Native Excel linking must operate on a generated copy, never the source.");
        if (Path.GetExtension(copy).Equals(".xls", StringComparison.OrdinalIgnoreCase))
            return HeadlessXlsRateLinker.Apply(source, copy, patches, token);
        // Continuations run asynchronously so none executes inline on the STA thread.
        var completion = new TaskCompletionSource<IReadOnlyList<ManagedBoqRateLink>>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { completion.SetResult(ApplySta(source, copy, patches, token)); }
            catch (Exception ex) { completion.SetException(ex); }
        }) { IsBackground = true, Name = "MEPX native binary Excel export" };
        // Apartment state must be set before Start; COM automation of Excel needs an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks the caller until the STA thread finishes; GetResult rethrows the worker's
        // original exception rather than an AggregateException.
        return completion.Task.GetAwaiter().GetResult();
    }
}

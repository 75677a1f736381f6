/*
 * Builds the analysis index once per process. It initialises a SQLite store next to the app
 * database, reads the embedded library and imports it. It then loads aliases from the store and
 * returns a matcher over all canonical items together with each template's version.
 */
using RenriRio.Core.Analysis;
using RenriRio.Infrastructure.Persistence;
namespace RenriRio.Infrastructure.Export.IndustrialQs;
public sealed record QsAnalysisIndex(QsAnalysisMatcher Matcher,IReadOnlyList<CanonicalItem> Items,IReadOnlyDictionary<string,string> Versions,QsAnalysisDatabase Database);
public static class QsAnalysisRuntime
{
    /// <summary>
    /// The Lazy holds one Task, so all callers share a single initialisation and reuse its outcome,
    /// including a failure.
    /// </summary>
    static readonly Lazy<Task<QsAnalysisIndex>> Index=new(Initialize);
    /// <summary>
    /// The token cancels only this caller's wait, not the shared initialisation.
    /// </summary>
    public static Task<QsAnalysisIndex> LoadAsync(CancellationToken token=default)=>Index.Value.WaitAsync(token);
    static Task<QsAnalysisIndex> Initialize()=>Task.Run(async()=>{var options=AppStorageOptions.CreateDefault();var db=new QsAnalysisDatabase(Path.Combine(Path.GetDirectoryName(options.DatabasePath)!,"QsAnalysis.sqlite"));await db.InitializeAsync().ConfigureAwait(false);var library=QsAnalysisLibraryReader.Read();await db.ImportLibraryAsync(library).ConfigureAwait(false);var aliases=await db.LoadAliasesAsync().ConfigureAwait(false);var items=library.Select(t=>t.Item).ToArray();return new QsAnalysisIndex(new QsAnalysisMatcher(items,aliases),items,library.ToDictionary(t=>t.TemplateId,t=>t.Version),db);});
}

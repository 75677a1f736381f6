using RenriRio.LocalBridge;

namespace RenriRio.Infrastructure;

/// <summary>
/// Where the application keeps its data: the data root (shared with the QuickDrop companion), the
/// cost database, the knowledge base, the seed and template folders shipped beside the program and
/// the RFQ working folder.
/// </summary>
public sealed class AppStorageOptions
{
    public AppStorageOptions(string rootFolder, string databasePath, string seedDataFolder, string templateFolder)
    {
        RootFolder = rootFolder;
        DatabasePath = databasePath;
        SeedDataFolder = seedDataFolder;
        TemplateFolder = templateFolder;
    }

    public string RootFolder { get; }
    public string DatabasePath { get; }
    public string SeedDataFolder { get; }
    public string TemplateFolder { get; }
    public string KnowledgeDatabasePath => Path.Combine(RootFolder, "Data", "knowledge.db");
    public string RfqWorkingFolder => Path.Combine(RootFolder, "RFQ");

    public static AppStorageOptions CreateDefault()
    {
        var root = BridgePaths.DataRoot;
        return new AppStorageOptions(root,
            Path.Combine(root, "Data", "mep-ralvino.db"),
            Path.Combine(AppContext.BaseDirectory, "Data"),
            Path.Combine(AppContext.BaseDirectory, "Templates"));
    }
}

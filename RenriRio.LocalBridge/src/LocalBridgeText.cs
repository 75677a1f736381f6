namespace RenriRio.LocalBridge;

/// <summary>
/// Segoe MDL2 Assets glyphs shared by the companion menus.
/// </summary>
public static class LocalBridgeText
{
    public const string FolderExportIcon = "\uE8B7";
    public const string FileExportIcon = "\uE8A5";
    public const string FolderOpenIcon = "\uE838";
}

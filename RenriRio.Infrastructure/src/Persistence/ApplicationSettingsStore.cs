/*
 * Stores application preferences and a workspace bookmark as JSON files under root/Settings, with
 * one lock around every read and write. Reads fall back to a .bak copy of the file. Writes go
 * through a temporary file that then replaces the target. NewProject maps the stored default
 * template onto a fresh project state.
 */
using System.Text.Json;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Persistence;
public sealed record ApplicationPreferences(
    bool RememberWorkspace = false,
    string DefaultTemplate = "default",
    bool SupplierReplies = true,
    bool EmailStatus = true,
    bool ExportCompletion = true,
    bool AutomaticUpdates = true,
    bool UpdateNotifications = true);
public sealed record WorkspaceBookmark(Guid ProjectId, string Page, int MechanicalTab = 0, int ElectricalTab = 0);
public sealed class ApplicationSettingsStore
{
    private string root;private readonly object gate=new();private readonly string path;
    public ApplicationSettingsStore(string root){this.root=root;path=Path.Combine(root,"Settings","preferences.json");}
    public ProjectPrivacyPolicy Privacy=>ProjectPrivacyPolicy.ForRoot(root);
    /// <summary>
    /// A missing or unreadable file yields all the record defaults. A stored template outside the
    /// three known names is replaced with "default" rather than rejected.
    /// </summary>
    public ApplicationPreferences Load(){lock(gate){var value=Read<ApplicationPreferences>(path)??new();return value.DefaultTemplate is "default" or "option2" or "company"?value:value with{DefaultTemplate="default"};}}
    public void Save(ApplicationPreferences value){if(value.DefaultTemplate is not ("default" or "option2" or "company"))throw new ArgumentException("Unknown export template.");lock(gate) Write(path,value);}
    public WorkspaceBookmark? Bookmark(){lock(gate) return Read<WorkspaceBookmark>(path+".workspace");}
    public ProjectState NewProject()
    {
        var state = new ProjectState();
        var template = Load().DefaultTemplate;
        // The company template keeps the default layout and differs only in using estimate rates
        // as the pricing authority.
        state.CustomBreakdownTemplate.BuiltInLayout = template == "option2" ? "option2" : "default";
        if (template == "company") state.CustomBreakdownTemplate.Authority = BreakdownPricingAuthority.EstimateRates;
        return state;
    }
    /// <summary>
    /// Does nothing unless RememberWorkspace is set, and skips the write when the stored bookmark
    /// is equal by record value. The locks taken inside Load and Bookmark re-enter the monitor
    /// already held here.
    /// </summary>
    public void Remember(WorkspaceBookmark value){lock(gate) if(Load().RememberWorkspace&&Bookmark()!=value) Write(path+".workspace",value);}
    public static bool CanRestore(WorkspaceBookmark? value, Guid projectId)
        => value is not null && value.ProjectId == projectId && value.Page is "Home" or "Import" or "Export" or "Mechanical" or "Electrical" or "QuantitySurvey" or "CostDatabase" or "Pricing" or "VariationOrders";
    private static T? Read<T>(string file){foreach(var candidate in new[]{file,file+".bak"}){try{if(File.Exists(candidate))return JsonSerializer.Deserialize<T>(File.ReadAllText(candidate));}catch(Exception e) when(e is IOException or JsonException or UnauthorizedAccessException){}}return default;}
    internal static void Write<T>(string file,T value){Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temporary=file+"."+Guid.NewGuid().ToString("N")+".tmp";
        // File.Replace keeps the previous contents as .bak for Read's fallback. The finally
        // removes the temporary file only when a failure left it behind.
        try{File.WriteAllText(temporary,JsonSerializer.Serialize(value));if(File.Exists(file))File.Replace(temporary,file,file+".bak");else File.Move(temporary,file);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
}

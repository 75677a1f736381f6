/*
 * Holds one job's mutable state as plain settable properties. BridgePaths.Save writes it as
 * camelCase web JSON to Jobs/<Id>/job.json, and BridgePaths.Read can load it back. Strings default
 * to empty and lists to empty lists rather than null, except Command and Status, which start as
 * "scan" and "Ready".
 */
using System.Text.Json;

namespace RenriRio.LocalBridge;

public sealed class JobRecord
{
    /// <summary>
    /// A record built in code gets a new Id, which also names its job folder; a record read from
    /// job.json takes the stored Id when the JSON carries one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Source { get; set; } = "";
    public List<string> Sources { get; set; } = [];
    public string Action { get; set; } = "";
    public string Command { get; set; } = "scan";
    public string Status { get; set; } = "Ready";
    public string Stage { get; set; } = "";
    /// <summary>
    /// Nothing here bounds Percent. PackageWorkerExecutionPolicy.Reject resets it to 0.
    /// </summary>
    public int Percent { get; set; }
    public string Detail { get; set; } = "";
    public string OutputParent { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public string ProjectPath { get; set; } = "";
    public string SnapshotPath { get; set; } = "";
    public string SnapshotRoot { get; set; } = "";
    public string SourceHash { get; set; } = "";
    public string ManifestPath { get; set; } = "";
    public string ManifestId { get; set; } = "";
    public string ExportCheckpoint { get; set; } = "";
    public string PreparedRoot { get; set; } = "";
    public bool Arabic { get; set; }
    public bool DeepReviewCompleted { get; set; }
    public bool RequiresSignatureReview { get; set; }
    public bool AllowSignatureInvalidation { get; set; }
    public bool ForceRescan { get; set; }
    public bool ReviewConfirmed { get; set; }
    public int Mechanical { get; set; }
    public int Electrical { get; set; }
    public int Shared { get; set; }
    public int Uncertain { get; set; }
    public int Conflicts { get; set; }
    public int Unchanged { get; set; }
    public int TotalRows { get; set; }
    public List<ReviewRow> Rows { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public List<string> SelectedIds { get; set; } = [];
    public int WorkerPid { get; set; }
    public DateTimeOffset? WorkerStartedUtc { get; set; }
    /// <summary>
    /// Set at construction, then overwritten with the current time by BridgePaths.Save each time
    /// the record is saved.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

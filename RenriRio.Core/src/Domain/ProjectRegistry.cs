/*
 * Plain mutable data classes for a project registry: a document holding connected root folders,
 * the projects found under them, the current project selection and discovery settings. Property
 * initialisers give each new instance a fresh Guid, current UTC timestamps and empty lists or
 * strings instead of null.
 */
namespace RenriRio.Core.Domain;

public sealed class ProjectRootRegistration
{
    /// <summary>
    /// A new Guid is generated on every construction; a value assigned afterwards replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string RootPath { get; set; } = string.Empty;

    public DateTimeOffset ConnectedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Null means no scan time has been recorded for this root.
    /// </summary>
    public DateTimeOffset? LastScannedAtUtc { get; set; }
}

public sealed class RegisteredProject
{
    public Guid ProjectId { get; set; } = Guid.NewGuid();

    public string DisplayName { get; set; } = string.Empty;

    public string RootPath { get; set; } = string.Empty;

    public string ParentRootPath { get; set; } = string.Empty;

    public DateTimeOffset RegisteredAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset LastSeenAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Unlike the other non-nullable timestamps this has no initialiser, so it starts at
    /// default(DateTimeOffset) rather than the current time.
    /// </summary>
    public DateTimeOffset LastModifiedUtc { get; set; }

    public DateTimeOffset? LastOpenedAtUtc { get; set; }

    public string Fingerprint { get; set; } = string.Empty;

    public ProjectAvailability Availability { get; set; }

    public long ApproximateSizeBytes { get; set; }

    public int ImmediateFileCount { get; set; }

    public int ImmediateSubfolderCount { get; set; }
}

public sealed class ProjectRegistryDocument
{
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// Null when no project is selected.
    /// </summary>
    public Guid? CurrentProjectId { get; set; }

    public List<ProjectRootRegistration> Roots { get; set; } = [];

    public List<RegisteredProject> Projects { get; set; } = [];

    public ProjectDiscoverySettings Settings { get; set; } = new();
}

public sealed class ProjectDiscoverySettings
{
    public bool ScanAtStartup { get; set; } = true;

    public bool CheckForChanges { get; set; } = true;

    public bool IncludeHiddenFolders { get; set; } = false;

    /// <summary>
    /// Each settings instance gets its own list of these names, so edits to one instance do not
    /// affect another.
    /// </summary>
    public List<string> IgnoredFolderNames { get; set; } =
    [
        "_Archive",
        "_Backup",
        "_OldVersions",
        "_Temp",
        "_Samples"
    ];
}

/*
 * Runs the first-start path against a temporary storage root, then checks what a second start
 * sees. With no project registered, the default repository is loaded, the chosen folder is
 * inspected by ProjectDiscoveryService, registered and made current, and the state is saved under
 * the new project id. A fresh registry and repository then reload from the same root, and the test
 * expects that project as current, marked Available, with its id, name and folder restored.
 */
using Microsoft.Data.Sqlite;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Infrastructure.Scanning;
using Xunit;

namespace RenriRio.Tests;

public sealed class AppStartTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps parallel test classes from sharing a database or registry
    /// file.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "renririo-start-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, so the pools are cleared
        // before the folder is deleted.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>
    /// App.OnStartup: with no registered project, the restored data folder is registered and made
    /// current, and the project store saved under it is the one the next start reopens.
    /// </summary>
    [Fact]
    public async Task First_start_registers_the_data_folder_as_current_project_and_the_next_start_reopens_it()
    {
        var storage = new AppStorageOptions(_root, Path.Combine(_root, "Data", "mep-ralvino.db"),
            Path.Combine(_root, "Seed"), Path.Combine(_root, "Templates"));
        var folder = Path.Combine(_root, "Tower A");
        Directory.CreateDirectory(folder);
        var registry = new ProjectRegistryService(storage);
        var snapshot = await registry.LoadAsync();
        Assert.Empty(snapshot.Projects);
        var repository = new SqliteProjectRepository(storage);
        repository.UseProject(snapshot.CurrentProjectId);
        await repository.InitializeAsync();
        var state = await repository.LoadAsync();
        state.RootFolder = folder;

        var candidate = await new ProjectDiscoveryService().InspectProjectAsync(state.RootFolder, Path.GetDirectoryName(state.RootFolder)!);
        var project = (await registry.RegisterAsync(new[] { candidate })).Single();
        await registry.SetCurrentProjectAsync(project.ProjectId);
        repository.UseProject(project.ProjectId);
        (state.ProjectId, state.ProjectName) = (project.ProjectId, project.DisplayName);
        await repository.SaveAsync(state);

        // New service and repository instances stand for the next app start.
        var next = await new ProjectRegistryService(storage).LoadAsync();
        Assert.Equal(project.ProjectId, next.CurrentProjectId);
        Assert.Equal(ProjectAvailability.Available, Assert.Single(next.Projects).Availability);
        var reopened = new SqliteProjectRepository(storage);
        reopened.UseProject(next.CurrentProjectId);
        await reopened.InitializeAsync();
        var restored = await reopened.LoadAsync();
        // The expected name "Tower A" is the folder name, taken through the candidate's
        // DisplayName.
        Assert.Equal((project.ProjectId, "Tower A", folder), (restored.ProjectId, restored.ProjectName, restored.RootFolder));
    }
}

using RenriRio.LocalBridge;
using Xunit;

namespace RenriRio.Tests;

public sealed class LocalBridgeTests
{
    [Fact]
    public void Job_record_written_atomically_reads_back_and_replaces_the_old_one()
    {
        var folder = Directory.CreateTempSubdirectory("renririo-bridge-").FullName;
        try
        {
            var path = Path.Combine(folder, "Jobs", "job.json");
            var job = new JobRecord { Source = "/tmp/boq.xlsx", Status = "Running", Percent = 40 };
            BridgePaths.Write(path, job);
            job.Status = "Completed";
            BridgePaths.Write(path, job);

            var read = BridgePaths.Read<JobRecord>(path)!;
            Assert.Equal(job.Id, read.Id);
            Assert.Equal("Completed", read.Status);
            Assert.Equal(40, read.Percent);
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
        }
        finally { Directory.Delete(folder, true); }
    }
}

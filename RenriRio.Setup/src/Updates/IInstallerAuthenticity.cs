namespace RenriRio.Updates;

/// <summary>Verifies installer identity before the updater executes it.</summary>
public interface IInstallerAuthenticity
{
    /// <summary>Throws unless the complete certificate chain signature name and trusted anchor match.</summary>
    void Verify(string path, IReadOnlyList<string> certificateSha256);
}

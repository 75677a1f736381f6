using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Identifies an export folder by the file system object itself rather than by its path, so a folder
/// that was deleted and recreated under the same name reads as a different one, and refuses paths that
/// pass through a symbolic link or junction.
/// </summary>
public static class ExportDirectoryIdentity
{
    public static string Read(string directory)
    {
        string full = Path.GetFullPath(directory);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException("Export folder is missing: " + full);
        if (OperatingSystem.IsWindows())
        {
            // Volume serial number and file index name the folder on its volume for as long as it exists.
            using var handle = CreateFileW(full, 0, FileShare.ReadWrite | FileShare.Delete, 0, FileMode.Open, BackupSemantics, 0);
            if (handle.IsInvalid || !GetFileInformationByHandle(handle, out var info))
                throw new IOException("The export folder identity cannot be read: " + full, Marshal.GetHRForLastWin32Error());
            return $"{info.VolumeSerialNumber:X8}-{info.FileIndexHigh:X8}{info.FileIndexLow:X8}";
        }
        // Elsewhere the creation time stands in for the file index: a recreated folder gets a new one.
        return full + "|" + Directory.GetCreationTimeUtc(full).Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Throws when the path or any existing folder above it is a symbolic link, junction or other reparse point.</summary>
    public static void RejectRedirects(string path)
    {
        for (string? current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            FileSystemInfo entry = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            if (entry.Exists && (entry.Attributes.HasFlag(FileAttributes.ReparsePoint) || entry.LinkTarget is not null))
                throw new IOException("Export paths may not pass through a link or junction: " + current);
        }
    }

    const uint BackupSemantics = 0x02000000;

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct FileInformation
    {
        public uint FileAttributes;
        public long CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFileW(string name, uint access, FileShare share, nint security, FileMode mode, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInformation information);
}

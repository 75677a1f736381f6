using System.Runtime.InteropServices;

namespace RenriRio.Platform;

/// <summary>Makes sure Setup runs as an ordinary, unpackaged Windows desktop process.</summary>
public static class WindowsStandaloneLaunchContext
{
    private const int AppModelErrorNoPackage = 15700;
    private const int ErrorInsufficientBuffer = 122;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetCurrentPackageFullName(ref uint length, char[]? name);

    public static StandaloneLaunchState Current
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return StandaloneLaunchState.Unknown;
            try
            {
                // A zero length with no buffer only asks for the size: a packaged process gets
                // "buffer too small", an unpackaged one gets "no package".
                uint length = 0;
                // Any other return code maps to Unknown.
                return GetCurrentPackageFullName(ref length, null) switch
                {
                    AppModelErrorNoPackage => StandaloneLaunchState.Unpackaged,
                    ErrorInsufficientBuffer => StandaloneLaunchState.Packaged,
                    _ => StandaloneLaunchState.Unknown
                };
            }
            catch (EntryPointNotFoundException) { return StandaloneLaunchState.Unpackaged; }
        }
    }

    /// <summary>Throws unless this is an unpackaged Windows process, which the installer writes for.</summary>
    public static void RequireOrdinaryWindowsProcess()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("MEP RalviNo Setup runs on Windows only.");
        // Unknown is refused as well, so an unexpected answer from Windows blocks setup.
        if (Current != StandaloneLaunchState.Unpackaged)
            throw new InvalidOperationException("MEP RalviNo Setup must run as an ordinary Windows program, not from a package.");
    }
}

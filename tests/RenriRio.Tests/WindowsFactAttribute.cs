using Xunit;

namespace RenriRio.Tests;

/// <summary>A test that needs the WPF runtime (PresentationFramework), which only Windows has; elsewhere it is skipped.</summary>
public sealed class WindowsFactAttribute : FactAttribute
{
    public WindowsFactAttribute()
    {
        if (!OperatingSystem.IsWindows()) Skip = "needs the WPF runtime (Windows only)";
    }
}

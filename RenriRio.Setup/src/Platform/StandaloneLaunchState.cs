namespace RenriRio.Platform;

/// <summary>Describes the package relationship of the current standalone Windows process.</summary>
public enum StandaloneLaunchState
{
    /// <summary>The process can inspect itself and does not own a package identity.</summary>
    Unpackaged,

    /// <summary>The process owns an installed MSIX package identity.</summary>
    Packaged,

    /// <summary>The process could not classify its package identity.</summary>
    Unknown
}

/*
 * Lists the update lifecycle phases, from Idle through InstallationFailed.
 */
namespace RenriRio.Wpf.Updates;

public enum UpdatePhase
{
    Idle,
    Checking,
    Current,
    Available,
    Downloading,
    Ready,
    Scheduled,
    Unavailable,
    Rejected,
    InstallationFailed
}

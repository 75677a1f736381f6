/*
 * Lists the reasons an activation can give. The only one this code uses directly is
 * RestoreFromQuickDrop, which the companion authorization request sends.
 */
namespace RenriRio.LocalBridge;

public enum ActivationReason
{
    NormalColdStart,
    RestoreFromQuickDrop,
    QuickDropClosed,
    OpenFromQuickDrop,
    TrayRestore,
    ExternalActivation,
    CrashRecovery,
    Startup,
    PrimaryClick,
    UserRequested,
    OpenProducts,
    OpenMain,
    ExportReady,
    Focus,
    QuickDrop,
    ShortcutRestore,
    SynchronizedRevocation,
    UnexpectedExitRecovery,
    WindowSameProcess
}

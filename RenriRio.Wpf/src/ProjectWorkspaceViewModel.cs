/*
 * Enumerations for the project workspace's three modes and the actions it can carry out.
 */
namespace RenriRio.Wpf;

public enum ProjectWorkspaceMode { Detected, Browse, Manage }

public enum ProjectWorkspaceAction
{
    None,
    Open,
    Add,
    Connect,
    OpenIndividual,
    Rename,
    OpenFolder,
    Locate,
    Refresh,
    Remove,
    Cancel
}

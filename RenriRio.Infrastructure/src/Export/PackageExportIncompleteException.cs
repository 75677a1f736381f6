/*
 * IOException for an incomplete package export, carrying the checkpoint path with the message and
 * inner exception.
 */
namespace RenriRio.Infrastructure.Export;
public sealed class PackageExportIncompleteException : System.IO.IOException
{
    public PackageExportIncompleteException(string message, string checkpoint, Exception inner) : base(message, inner) => CheckpointPath = checkpoint;
    public string CheckpointPath { get; }
}

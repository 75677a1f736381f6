/*
 * Immutable record of a file's path parts, size and UTC modification time.
 */
namespace RenriRio.Infrastructure.Organization;

public sealed record ProjectFileMetadata(string Path, string Parent, string Name, string Extension, long Length, DateTime ModifiedUtc);

/*
 * Declares a cancellable reader producing document evidence from file metadata, with optional deep
 * reading.
 */
using System.Collections.Concurrent;

namespace RenriRio.Infrastructure.Organization;

public interface ILocalDocumentContentReader { Task<ProjectDocumentEvidence> ReadAsync(ProjectFileMetadata file, bool needDeepReading, CancellationToken token); }

/*
 * Value types passed around during a project scan: a candidate describes one folder found,
 * progress reports how far the scan has got, and the result gathers the candidates, the warnings
 * and whether the scan was cancelled.
 */
using System;
using System.Collections.Generic;

namespace RenriRio.Core.Domain
{
    /// <summary>
    /// Availability defaults to Available and Warning defaults to null, so a caller that gives only
    /// the folder facts gets an available candidate with no warning.
    /// </summary>
    public sealed record ProjectDiscoveryCandidate(
        string DisplayName,
        string RootPath,
        string? ParentRootPath,
        DateTimeOffset LastModifiedUtc,
        long ApproximateSizeBytes,
        int ImmediateFileCount,
        int ImmediateSubfolderCount,
        string Fingerprint,
        ProjectAvailability Availability = ProjectAvailability.Available,
        string? Warning = null)
    {
        public string DisplayName { get; init; } = DisplayName;

        public string RootPath { get; init; } = RootPath;

        public string? ParentRootPath { get; init; } = ParentRootPath;

        public DateTimeOffset LastModifiedUtc { get; init; } = LastModifiedUtc;

        public long ApproximateSizeBytes { get; init; } = ApproximateSizeBytes;

        public int ImmediateFileCount { get; init; } = ImmediateFileCount;

        public int ImmediateSubfolderCount { get; init; } = ImmediateSubfolderCount;

        public string Fingerprint { get; init; } = Fingerprint;

        public ProjectAvailability Availability { get; init; } = Availability;

        public string? Warning { get; init; } = Warning;
    }

    /// <summary>
    /// Processed and Total are stored as given, with no check here that Processed lies between 0
    /// and Total.
    /// </summary>
    public sealed record ProjectDiscoveryProgress(
        int Processed,
        int Total,
        string CurrentFolder,
        string Message)
    {
        public int Processed { get; init; } = Processed;

        public int Total { get; init; } = Total;

        public string CurrentFolder { get; init; } = CurrentFolder;

        public string Message { get; init; } = Message;
    }

    /// <summary>
    /// WasCancelled and a non-empty Candidates list can both hold, since nothing here ties one to
    /// the other; CompletedAtUtc is whatever time the producer passes in.
    /// </summary>
    public sealed record ProjectDiscoveryResult(
        IReadOnlyList<ProjectDiscoveryCandidate> Candidates,
        IReadOnlyList<string> Warnings,
        bool WasCancelled,
        DateTimeOffset CompletedAtUtc)
    {
        public IReadOnlyList<ProjectDiscoveryCandidate> Candidates { get; init; } = Candidates;

        public IReadOnlyList<string> Warnings { get; init; } = Warnings;

        public bool WasCancelled { get; init; } = WasCancelled;

        public DateTimeOffset CompletedAtUtc { get; init; } = CompletedAtUtc;
    }
}

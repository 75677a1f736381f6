/*
 * Immutable snapshot of one project's identity, display name, root folder and availability, whose
 * init-only properties are copied from the positional values.
 */
using System;

namespace RenriRio.Core.Domain
{
    public sealed record ProjectContext(
        Guid ProjectId,
        string DisplayName,
        string RootPath,
        ProjectAvailability Availability)
    {
        public Guid ProjectId { get; init; } = ProjectId;

        public string DisplayName { get; init; } = DisplayName;

        public string RootPath { get; init; } = RootPath;

        public ProjectAvailability Availability { get; init; } = Availability;
    }
}

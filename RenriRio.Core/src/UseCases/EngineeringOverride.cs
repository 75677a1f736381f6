/*
 * Captures an engineer's field change: new and prior value, reason, author, time, engine version.
 */
using System;

namespace RenriRio.Core.UseCases;

public sealed record EngineeringOverride(
    EngineeringOverrideField Field,
    string Value,
    string PreviousValue,
    string Reason,
    string Engineer,
    DateTimeOffset ChangedAtUtc,
    string EngineVersion);

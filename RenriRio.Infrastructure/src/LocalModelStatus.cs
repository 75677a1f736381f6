namespace RenriRio.Infrastructure;

/// <summary>State of a local model component.</summary>
public sealed record LocalModelStatus(
    string Component,
    string Status,
    string? ModelPath,
    string? Version,
    long SizeBytes,
    string Detail);

namespace RenriRio.Infrastructure.Persistence;

/// <summary>
/// Marks a row list whose pages live in a <see cref="TemporaryRowStore"/> file rather than in
/// memory, so callers neither freeze it a second time nor deep-copy it.
/// </summary>
internal interface ITemporaryRows;

/*
 * Two immutable records with value equality: a set of worksheet filter criteria and a single
 * worksheet row.
 */
namespace RenriRio.Infrastructure.Persistence;

/// <summary>
/// Omitted arguments default to empty strings, a null Stage and a Pricing of "All".
/// </summary>
public sealed record QsWorksheetFilter(string Search = "", string System = "", string Location = "", string Building = "", string Unit = "", string Rfq = "", int? Stage = null, string Pricing = "All");
public sealed record QsWorksheetRecord(int Position, int Kind, Guid ItemId, string FamilyKey, string Number, string Title, string Description);

/*
 * Result records: a fingerprinted summary of tender sources, and the source locations of a unique
 * item grouped by package.
 */
using RenriRio.Core.Domain;
namespace RenriRio.Core.UseCases;

public sealed record TenderSourceSummary(string Fingerprint,int Workbooks,int Sheets,string Text);
public sealed record UniqueItemLocationEntry(string Container,string FileName,string SourcePath,string SheetOrSection,
 int SourceRow,decimal Quantity,string Unit,SourceOccurrence Source);
public sealed record UniqueItemLocationGroup(string PackageId,string PackageName,IReadOnlyList<UniqueItemLocationEntry>Entries);

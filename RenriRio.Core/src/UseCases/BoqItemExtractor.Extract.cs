/*
 * Extracts bill-of-quantities items for one scanned candidate and builds a complete-capture audit
 * that gives a status and reason to each captured source block. Headers are detected per sheet,
 * then sections and a structural capture are built, non-active tender rows are marked, and
 * ExtractMapped does the main mapping. Afterwards, unmapped quantity-bearing blocks under
 * authoritative structural MEP sections are admitted, hidden rows are flagged, and confirmed
 * non-MEP rows are dropped unless a discipline override covers them. Items, review entries and
 * audit records are matched throughout by their (sheet, row) address.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using RenriRio.Core.Classification;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Domain;
namespace RenriRio.Core.UseCases;
public sealed partial class BoqItemExtractor
{
/// <summary>
/// Throws InvalidDataException when the capture failed or reported any issue. A null or empty
/// allowedWorkStages means no stage filter for recovered blocks. When deferMepInterpretation is
/// set, recovered blocks skip TryAdmitFinalItem, and the sheet-level non-MEP lock is no longer
/// applied to unaccounted blocks.
/// </summary>
public ExtractionResult Extract(WorkbookData workbook, ScannedBoqCandidate candidate, Guid importBatchId, CancellationToken cancellationToken = default, MepDiscipline requestedImportDiscipline = MepDiscipline.Unknown, IReadOnlyList<DisciplineCorrectionPattern>? corrections = null, IReadOnlySet<WorkStage>? allowedWorkStages = null, IReadOnlyList<BoqItem>? sourceOverrides = null, bool deferMepInterpretation = false)
{
// The evaluation scope stays open for the whole method and is disposed on return or throw.
using var authoritativeImport=ItemDisciplineFirewall.BeginImportEvaluation();
// A null or empty CaptureIssues list passes this check; any single issue aborts the import. The
// message uses FailureReason first, falling back to the joined issues.
if(!workbook.Succeeded||workbook.CaptureIssues?.Count>0)
throw new InvalidDataException("Complete capture requires all requested source content: "+(workbook.FailureReason??string.Join("; ",workbook.CaptureIssues??[])));
Dictionary<string,HeaderMap> headers;
// Only the first 250 rows of each sheet are inspected, so a header below that is not found here.
// ToDictionary throws if two sheets share a name.
using(PipelineTiming.Measure("Table header discovery"))
headers=workbook.Sheets.ToDictionary(s=>s.Name,s=>DetectHeader(s.Rows.Take(250)));
// Rows the tender marks as anything other than Active keep only cells up to the register's maximum
// column, and their description cell gets a disposition marker; their other cells, quantities
// included, stay as read. Active rows pass through unchanged. ExtractMapped reads this rewritten
// workbook, so the marker reaches the mapping step.
var sections=BuildSectionMap(workbook,candidate,headers,cancellationToken);StructuralCapture capture=CaptureStructure(workbook,candidate,sections,headers,cancellationToken);var tenderDecisions=TenderRowDecisions(workbook,headers);if(tenderDecisions.Count>0)capture=capture with{Workbook=capture.Workbook with{Sheets=capture.Workbook.Sheets.Select(s=>s with{Rows=s.Rows.Select(r=>{if(!tenderDecisions.TryGetValue((s.Name,r.RowIndex),out var d)||d.Disposition==TenderRowDisposition.Active||headers[s.Name] is not {DescriptionColumn:>0} gateMap||!r.Cells.TryGetValue(gateMap.DescriptionColumn,out var gateCell))return r;var cells=r.Cells.Where(x=>x.Key<=RegisterBuilder.MaxSupportedCoordinate.Column).ToDictionary();cells[gateMap.DescriptionColumn]=gateCell with{Value=$"{gateCell.Value} [{WorkbookReader.ArabicToRoman(d.Disposition==TenderRowDisposition.Alternative?"سيتم الاستغناء عن البند":"مراجعة العميل قبل التسعير")}]"};return r with{Cells=cells};}).ToArray()}).ToArray()}};var extraction=ExtractMapped(capture.Workbook,candidate,importBatchId,cancellationToken,requestedImportDiscipline,corrections,allowedWorkStages,sourceOverrides,deferMepInterpretation,headers);var sectionsBySheet=sections.ToLookup(range=>range.Sheet,StringComparer.Ordinal).ToDictionary(group=>group.Key,group=>group.ToArray(),StringComparer.Ordinal);
// A mutable copy, so that recovered blocks can be appended below.
var items=extraction.Items.ToList();
var retainedForReview=(extraction.NeedsReviewItems??[]).ToList();
// The addresses already covered by a mapped occurrence; blocks at these addresses are not admitted
// a second time.
var mapped=items.SelectMany(i=>i.SourceOccurrences).Select(s=>(s.SourceSheet,s.SourceRow)).ToHashSet();
// Second chance for captured blocks that ExtractMapped did not map.
foreach(var block in capture.Blocks){
// Rows the tender marks as non-Active are never recovered here.
if(tenderDecisions.TryGetValue((block.Sheet,block.RowIndex),out var gate)&&gate.Disposition!=TenderRowDisposition.Active)continue;
// A block needs a quantity, a unit and a description, and must not carry an explicitly structural
// description.
if(mapped.Contains((block.Sheet,block.RowIndex))||block.Quantity is null||string.IsNullOrWhiteSpace(block.Unit)||string.IsNullOrWhiteSpace(block.Description)||ExplicitStructuralDescription(block.Description))continue;
// Only blocks inside an authoritative structural section whose discipline is Mechanical or
// Electrical qualify.
if(!TryGetSection((block.Sheet,block.RowIndex),out var section)||!section.IsAuthoritative||!section.IsStructuralHeading||section.Discipline is not (MepDiscipline.Mechanical or MepDiscipline.Electrical))continue;
// A Mechanical or Electrical import keeps only blocks from its own discipline; any other requested
// value allows both.
if(requestedImportDiscipline is MepDiscipline.Mechanical or MepDiscipline.Electrical&&section.Discipline!=requestedImportDiscipline)continue;
var map=headers.GetValueOrDefault(block.Sheet);if(map==null)continue;
var headingStage=WorkStage.Unclassified;
// Walks every row above the block that has a blank quantity cell, across the whole sheet and not
// just the section. Each authoritative, classified heading overwrites the last one, so the nearest
// wins. For example, headings at rows 3 and 10 with a block at row 15 give the stage from row 10.
foreach(var headingRow in workbook.Sheets.First(s=>s.Name==block.Sheet).Rows.Where(r=>r.RowIndex<block.RowIndex&&string.IsNullOrWhiteSpace(r.ValueAt(map.QuantityColumn)))){var heading=WorkStageClassifier.FromHeading(headingRow.ValueAt(map.DescriptionColumn));if(heading.IsAuthoritative&&heading.Stage!=WorkStage.Unclassified)headingStage=heading.Stage;}
// The stage column is read only when it is mapped (index above 0); otherwise an empty string is
// passed.
var stage=WorkStageClassifier.Classify(map.WorkStageColumn>0?block.Anchor.ValueAt(map.WorkStageColumn):"",block.Sheet,section.Heading,"",block.Description,headingStage).Stage;
// Once a filter is given, Unclassified and Mixed stages are rejected even if the set contains
// them.
if(allowedWorkStages is {Count:>0}&&(!allowedWorkStages.Contains(stage)||stage is WorkStage.Unclassified or WorkStage.Mixed))continue;
// An unmapped rate or amount column yields 0.
var rate=map.RateColumn>0?ParseDecimal(block.Anchor.ValueAt(map.RateColumn)):0m;
var amount=map.AmountColumn>0?ParseDecimal(block.Anchor.ValueAt(map.AmountColumn)):0m;
// Confidence is a fixed 0.96, and both discipline fields come from the section.
var accepted=new BoqItem{ImportBatchId=importBatchId,ImportSessionId=importBatchId,Discipline=section.Discipline,FinalResolvedDiscipline=section.Discipline,WorkStage=stage,SourceFile=candidate.File.FullPath,SourceRelativePath=candidate.File.RelativePath,SourceSheet=block.Sheet,SourceRow=block.RowIndex,ItemNumber=block.Number,Description=block.Description,Unit=block.Unit,Quantity=block.Quantity.Value,OriginalUnitRate=rate,OriginalAmount=amount,Section=section.Heading,Group=section.Heading,ClassificationConfidence=0.96,ClassificationReason="Accepted source range: "+section.Heading};
// The single occurrence carries the source identity and fingerprints, plus the raw cell text and
// formulas. Unmapped rate and amount columns give empty strings.
accepted.SourceOccurrences=[new(candidate.File.FullPath,candidate.File.RelativePath,block.Sheet,block.RowIndex,block.Quantity.Value,block.Number,importBatchId,CanonicalMepItemEngine.SourceIdentity(candidate.File.FullPath,block.Sheet,block.RowIndex),CanonicalMepItemEngine.ContentFingerprint(block.Description,block.Unit,block.Quantity.Value,rate,amount,section.Heading),CanonicalMepItemEngine.SourceFileFingerprint(candidate.File),block.Description,block.Unit,rate,amount,section.Heading,section.Discipline,WorkStage.Unclassified,map.DescriptionColumn,map.QuantityColumn,map.UnitColumn,map.RateColumn,true,block.Anchor.ValueAt(map.QuantityColumn),map.RateColumn>0?block.Anchor.ValueAt(map.RateColumn):"",map.AmountColumn>0?block.Anchor.ValueAt(map.AmountColumn):"",block.Anchor.Cells.GetValueOrDefault(map.DescriptionColumn)?.Formula??"",block.Anchor.Cells.GetValueOrDefault(map.QuantityColumn)?.Formula??"",map.RateColumn>0?(block.Anchor.Cells.GetValueOrDefault(map.RateColumn)?.Formula??""):"",map.AmountColumn>0?(block.Anchor.Cells.GetValueOrDefault(map.AmountColumn)?.Formula??""):"",null,"","",0,"","","","","","",MepDiscipline.Unknown,true,"","","",MepDiscipline.Unknown,false,"",0,"Existing detector","",null,"",0,0,default,null,0,"","",false,false,0,"",false,map.AmountColumn)];
// TryAdmitFinalItem decides admission and is handed the review list.
if(deferMepInterpretation||TryAdmitFinalItem(accepted,section.Discipline,importBatchId,retainedForReview))items.Add(accepted);}
var mappedRows=items.SelectMany(i=>i.SourceOccurrences).Select(s=>(s.SourceSheet,s.SourceRow)).ToHashSet();
// Review entries whose address is now covered by an item are dropped.
extraction=extraction with{Items=items,NeedsReviewItems=[.. retainedForReview.Where(r=>!mappedRows.Contains((r.SourceSheet,r.SourceRow)))]};
// Hidden flags are read from the original workbook, not the tender-rewritten copy.
var originallyHidden=workbook.Sheets.SelectMany(sheet=>sheet.Rows.Where(row=>row.IsHidden).Select(row=>(sheet.Name,row.RowIndex))).ToHashSet();
foreach(var item in extraction.Items)item.SourceOccurrences=item.SourceOccurrences.Select(s=>s with{SourceOriginallyHidden=originallyHidden.Contains((s.SourceSheet,s.SourceRow))}).ToList();
PreserveNumberedSourceHierarchy(workbook,headers,extraction.Items);
// These are blocks whose description is a confirmed non-MEP subject.
var excludedAddresses=capture.Blocks.Where(captureBlock=>ItemDisciplineFirewall.IsConfirmedNonMepSubject(captureBlock.Description)).Select(captureBlock=>(captureBlock.Sheet,captureBlock.RowIndex)).ToHashSet();
// An item with a discipline override releases all of its addresses from exclusion.
foreach(var overridden in extraction.Items.Where(EngineeringOverrideService.HasDisciplineOverride))foreach(var source in overridden.SourceOccurrences)
excludedAddresses.Remove((source.SourceSheet,source.SourceRow));
// An item survives if any one occurrence is hidden or not excluded. For example, an item with one
// excluded and one kept occurrence remains.
extraction=extraction with{Items=[.. extraction.Items.Where(item=>item.SourceOccurrences.Any(source=>source.SourceOriginallyHidden||!excludedAddresses.Contains((source.SourceSheet,source.SourceRow))))],NeedsReviewItems=[.. (extraction.NeedsReviewItems??[]).Where(r=>!excludedAddresses.Contains((r.SourceSheet,r.SourceRow)))]};
// When several items share an address, the first one in item order represents it.
var retainedByAddress=extraction.Items.SelectMany(item=>item.SourceOccurrences.Select(source=>(Item:item,Source:source))).GroupBy(x=>(x.Source.SourceSheet,x.Source.SourceRow)).ToDictionary(g=>g.Key,g=>g.First());
// Review entries are deduplicated by address, keeping the first, which makes the ToDictionary
// below safe.
var retained=(extraction.NeedsReviewItems??[]).DistinctBy(r=>(r.SourceSheet,r.SourceRow)).ToList();
var unclassifiedAddresses=retained.Select(r=>(r.SourceSheet,r.SourceRow)).ToHashSet();var unclassifiedReasons=retained.ToDictionary(r=>(r.SourceSheet,r.SourceRow),r=>r.Reason);
// The regions lookup is built lazily, only if an address lacks a block audit.
var capturedRows=capture.Rows.ToDictionary(r=>r.SourceRowId);Dictionary<(string Sheet,int Row),CapturedSourceRow>? regions=null;var blockAudits=new List<CapturedBoqItem>();int reviewRecovered=0;
// A discipline context is built per sheet from the file name, the sheet name and the discipline of
// the candidate and of the request.
var disciplineContexts=workbook.Sheets.ToDictionary(s=>s.Name,s=>DisciplineContextResolver.FromSource(candidate.File.FullPath,candidate.File.FileName,s.Name,candidate.Classification.Discipline,requestedImportDiscipline));
// A block counts as non-MEP if its address was excluded above. It also counts when, outside
// deferred mode, no item or review entry covers it, the sheet context is a non-MEP lock, and its
// description is confirmed non-MEP.
foreach(var block in capture.Blocks){OperationExecution.Checkpoint(cancellationToken);var address=(block.Sheet,block.RowIndex);var decision=tenderDecisions.GetValueOrDefault(address)??new(TenderRowDisposition.Active,"");bool rowExcludedByTender=decision.Disposition==TenderRowDisposition.Excluded;var hasExtractedItem=retainedByAddress.TryGetValue(address,out var retainedPair);var discipline=disciplineContexts[block.Sheet];TryGetSection(address,out var sourceSection);var nonMepSection=excludedAddresses.Contains(address)||!deferMepInterpretation&&!hasExtractedItem&&!unclassifiedAddresses.Contains(address)&&discipline.IsNonMepLock&&ItemDisciplineFirewall.IsConfirmedNonMepSubject(block.Description);
// The sheet context is replaced with the source section's discipline, marked authoritative, and
// carries the section heading as evidence.
if(nonMepSection&&sourceSection!=null)discipline=new(sourceSection.Discipline,true,"source section: "+sourceSection.Heading);
// A block accounted for by nothing else becomes a review entry, so no captured block is silently
// lost. A Review tender decision supplies its reason; otherwise the block's own reason is used,
// with a note when the quantity is unresolved.
if(!hasExtractedItem&&!unclassifiedAddresses.Contains(address)&&!nonMepSection&&!rowExcludedByTender){var reason=decision.Disposition==TenderRowDisposition.Review?decision.Reason:"Source block preserved for review: "+block.Reason+(block.Quantity is null?" Quantity is unresolved; no quantity was inferred.":"");
// A missing quantity is stored as 0 with the unresolved flag set, never as an inferred value.
var recovered=new UnclassifiedSourceItem(candidate.File.FullPath,candidate.File.RelativePath,block.Sheet,block.RowIndex,block.Number,block.Description,block.Unit,block.Quantity??0,reason,importBatchId,MepDiscipline.Unknown,0,"","","",importBatchId,0,0,WorkStage.Unclassified,block.Quantity is null);retained.Add(recovered);unclassifiedReasons[address]=reason;unclassifiedAddresses.Add(address);reviewRecovered++;}
var captureId=BoqCompleteCaptureAudit.Id(capture.WorkbookId,block.BlockId);
// Only the occurrence at this block's address is stamped with the capture id, the row ids and the
// original text.
if(hasExtractedItem)retainedPair.Item.SourceOccurrences=[.. retainedPair.Item.SourceOccurrences.Select(s=>s.SourceSheet==block.Sheet&&s.SourceRow==block.RowIndex?s with{CapturedItemId=captureId,CapturedSourceRowIds=block.RowIds,OriginalDescription=block.Anchor.ValueAt(block.DescriptionColumn),OriginalUnit=block.Anchor.ValueAt(s.SourceUnitColumn),OriginalDescriptionFormula=block.Anchor.Cells.GetValueOrDefault(block.DescriptionColumn)?.Formula??""}:s)];
string ownReason=hasExtractedItem?retainedPair.Item.ClassificationReason:rowExcludedByTender?decision.Reason:nonMepSection?"Captured, then excluded by authoritative non-MEP source classification: "+discipline.Evidence:unclassifiedReasons[address];
// Non-anchor rows are always marked as explained continuations. The anchor row is, in order of
// precedence, an accepted item, then out of scope, then an ambiguous candidate.
foreach(var rowId in block.RowIds){var source=capturedRows[rowId];capturedRows[rowId]=source with{SourceBlockId=block.BlockId,Status=source.Row!=block.RowIndex?SourceCaptureStatus.EXPLAINED_CONTINUATION:hasExtractedItem?SourceCaptureStatus.ACCEPTED_ITEM:nonMepSection||rowExcludedByTender?SourceCaptureStatus.OUT_OF_SCOPE_SOURCE:SourceCaptureStatus.AMBIGUOUS_CANDIDATE,Reason=source.Row==block.RowIndex?ownReason:"Structurally reconstructed into source block "+block.BlockId};}
blockAudits.Add(new(captureId,capture.WorkbookId,block.SheetId,block.BlockId,block.Sheet,block.RowIndex,block.RowIds,block.Number,block.Description,hasExtractedItem?retainedPair.Item.GeneralDescription:"",block.Unit,block.Quantity,(hasExtractedItem?retainedPair.Item.Discipline:nonMepSection?discipline.Discipline:MepDiscipline.Unknown),hasExtractedItem?retainedPair.Item.ClassificationConfidence:0,ownReason,hasExtractedItem?retainedPair.Item.Id:null,hasExtractedItem?retainedPair.Item.Id:null,nonMepSection,block.DescriptionColumn,rowExcludedByTender));
}
var extractedAddresses=blockAudits.Select(c=>(c.Sheet,c.AnchorRow)).ToHashSet();
// Items or review entries whose address is not a block anchor still receive a one-row audit.
foreach(var address in retainedByAddress.Keys.Concat(retained.Select(r=>(r.SourceSheet,r.SourceRow))).Distinct()){
if(extractedAddresses.Contains(address))continue;
// Every accounted address must exist among the captured rows; otherwise extraction stops.
regions??=capture.Rows.ToDictionary(r=>(r.Sheet,r.Row));var row=regions.GetValueOrDefault(address)??throw new InvalidDataException($"Extracted item has no captured source row: {candidate.File.FileName}, {address.Item1}!{address.Item2}.");
var accounted=retainedByAddress.TryGetValue(address,out var item);
var captureId=BoqCompleteCaptureAudit.Id(capture.WorkbookId,row.SourceBlockId);
capturedRows[row.SourceRowId]=row with{Status=accounted?SourceCaptureStatus.ACCEPTED_ITEM:SourceCaptureStatus.AMBIGUOUS_CANDIDATE,Reason="Accounted by existing reconstruction/classification path."};
blockAudits.Add(new(captureId,capture.WorkbookId,row.SourceSheetId,row.SourceBlockId,row.Sheet,row.Row,[row.SourceRowId],accounted?item.Item.ItemNumber:"",accounted?item.Item.Description:"",accounted?item.Item.GeneralDescription:"",accounted?item.Item.Unit:"",accounted?item.Item.Quantity:null,accounted?item.Item.Discipline:MepDiscipline.Unknown,accounted?item.Item.ClassificationConfidence:0,row.Reason,accounted?item.Item.Id:null,accounted?item.Item.Id:null,false,accounted?item.Source.SourceDescriptionColumn:0,false));}
var outOfScopeLinkedRows=blockAudits.SelectMany(c=>c.SourceRowIds).ToHashSet();
// These are out-of-scope rows that no audit links to.
var outOfScope=capturedRows.Values.Count(r=>r.Status==SourceCaptureStatus.OUT_OF_SCOPE_SOURCE&&!outOfScopeLinkedRows.Contains(r.SourceRowId));
// The audit is reconciled against the final items and review list.
var complete=new BoqCompleteCaptureAudit(candidate.File.FullPath,capture.WorkbookId,[.. capturedRows.Values],blockAudits,reviewRecovered,outOfScope){Sections=sections}.ReconcileRouting(extraction.Items,retained,null);
var detectedCandidates=extraction.Items.Sum(i=>i.SourceOccurrences.Count);
// Every status other than accepted, continuation or ambiguous counts as a rejected non-item.
var rejectedNonItems=complete.Rows.Count(r=>r.Status is not (SourceCaptureStatus.ACCEPTED_ITEM or SourceCaptureStatus.EXPLAINED_CONTINUATION or SourceCaptureStatus.AMBIGUOUS_CANDIDATE));
SourceItemNotes.Capture(workbook,extraction.Items);
// ProcessedCandidateRows is the sum of occurrences, rejected rows and review entries.
return extraction with{NeedsReviewItems=retained,CompleteCapture=complete,SourceItemsDetected=detectedCandidates,RejectedNonItems=rejectedNonItems,ProcessedCandidateRows=detectedCandidates+rejectedNonItems+retained.Count,Warnings=[.. extraction.Warnings,$"Complete capture: blocks={complete.SourceBlocksScanned}; candidates={blockAudits.Count}; review-recovered={reviewRecovered}; unexplained={complete.UnexplainedBlocks}."]};
// Returns the first section range on the sheet whose inclusive start and end rows contain the row,
// so overlapping ranges resolve in section order.
bool TryGetSection((string Sheet,int Row) location,[NotNullWhen(true)] out BoqSectionRange? found){
found=sectionsBySheet.TryGetValue(location.Sheet,out var ranges)?ranges.FirstOrDefault(range=>range.StartRow<=location.Row&&range.EndRow>=location.Row):null;
return found!=null;}
}
}

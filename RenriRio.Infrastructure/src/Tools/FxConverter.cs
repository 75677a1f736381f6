/*
 * Immutable exchange-rate records: a two-currency quote with provenance and staleness metadata,
 * one per-currency observation, and a snapshot that keys observations by currency against a single
 * base.
 */
using System.Collections.Generic;
namespace RenriRio.Infrastructure.Tools;
public sealed record ConverterQuote(string Base,string Quote,decimal Rate,DateTimeOffset UpdatedUtc,string Source,bool Stale){public string SnapshotId{get;init;}="";public DateTimeOffset RetrievedUtc{get;init;}public DateTimeOffset? BaseEffectiveUtc{get;init;}public DateTimeOffset? QuoteEffectiveUtc{get;init;}public bool MixedObservations{get;init;}public string Provider{get;init;}="Exchangerate.dev";public string QuoteType{get;init;}="Indicative";public int DelaySeconds{get;init;}=900;}
public sealed record FxObservation(decimal Rate,DateTimeOffset At,string Source,bool Stale);
/// <summary>
/// Provider and QuoteType are fixed computed values here, whereas ConverterQuote lets callers
/// override the same fields through init.
/// </summary>
public sealed record FxSnapshot(string Id,string Base,IReadOnlyDictionary<string,FxObservation> Rates,DateTimeOffset ProviderUpdatedUtc,DateTimeOffset ServedUtc,DateTimeOffset Retrieved,string MarketSession,int DelaySeconds)
{public string Provider=>"Exchangerate.dev";public string QuoteType=>"Indicative";}

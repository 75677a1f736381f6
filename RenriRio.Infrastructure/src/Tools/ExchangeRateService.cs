using System.Globalization;
using System.Text.Json;
namespace RenriRio.Infrastructure.Tools;
/// <summary>
/// Exchange rates for the MEP tools: the currency list, the latest USD-based snapshot shared by
/// every tool window (cached on disk) and the short daily history of one quote currency. The rate
/// provider is an outside service reached through the two fetch delegates; without them, or while
/// they fail, the cached rates are shown as stale and history reads fail as offline.
/// </summary>
public sealed class ExchangeRateService
{
 readonly Func<string,DateOnly,CancellationToken,Task<FxDay[]>>? _history;
 public ExchangeRateService(string cacheFolder,Func<CancellationToken,Task<FxSnapshot>>? fetchLatest=null,Func<string,DateOnly,CancellationToken,Task<FxDay[]>>? fetchHistory=null,TimeProvider? clock=null)
 {Rates=new FxRateBook(Path.Combine(cacheFolder,"rates-v1.json"),fetchLatest,clock??TimeProvider.System);_history=fetchHistory;}
 public FxRateBook Rates{get;}
 public IReadOnlyList<ToolCurrency> Currencies{get;private set;}=[];
 /// <summary>
 /// Loads the currency list once and the cached snapshot.
 /// </summary>
 public async Task LoadAsync(CancellationToken token=default){if(Currencies.Count==0)Currencies=await Task.Run(BuildCurrencies,token);await Rates.LoadCachedAsync(token);}
 public ToolExchangeRate? Cached(string source,string target)=>Rates.Quote(source,target) is{} q?new ToolExchangeRate(q.Base,q.Quote,q.Rate,DateOnly.FromDateTime(q.UpdatedUtc.UtcDateTime),q.RetrievedUtc):null;
 public Task<FxDay[]> ReadMarketHistoryAsync(string quote,DateOnly today,CancellationToken token=default)=>_history is null?throw new HttpRequestException("No exchange-rate history provider is available."):_history(quote,today,token);
 /// <summary>
 /// One entry per ISO currency of a known country, named in English, with the countries using it.
 /// </summary>
 static IReadOnlyList<ToolCurrency> BuildCurrencies()
 {
  var regions=CultureInfo.GetCultures(CultureTypes.SpecificCultures).Select(c=>{try{return(Culture:c,Region:new RegionInfo(c.Name));}catch(ArgumentException){return default;}}).Where(x=>x.Region is not null).ToArray();
  return FxCountryCurrency.Currencies.Select(code=>{var uses=regions.Where(x=>x.Region.ISOCurrencySymbol==code).ToArray();return new ToolCurrency(code,uses.Select(x=>x.Region.CurrencyEnglishName).FirstOrDefault()??code,string.Join(", ",uses.Select(x=>x.Region.EnglishName).Distinct().OrderBy(x=>x,StringComparer.Ordinal)),uses.Length==0?null:uses[0].Culture.NumberFormat.CurrencyDecimalDigits);}).ToArray();
 }
}
/// <summary>
/// The shared latest snapshot. Rates are quoted against the snapshot base, so any pair is the ratio
/// of its two observations; a pair of one currency is the identity.
/// </summary>
public sealed class FxRateBook(string cachePath,Func<CancellationToken,Task<FxSnapshot>>? fetch,TimeProvider clock)
{
 static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 readonly SemaphoreSlim _gate=new(1,1);
 public event EventHandler? Changed;
 public FxSnapshot? Snapshot{get;private set;}
 public async Task LoadCachedAsync(CancellationToken token=default)
 {
  if(Snapshot is not null||!File.Exists(cachePath))return;
  try{var cached=JsonSerializer.Deserialize<FxSnapshot>(await File.ReadAllTextAsync(cachePath,token),Json);if(cached?.Rates is not null){Snapshot=Stale(cached);Changed?.Invoke(this,EventArgs.Empty);}}
  catch(Exception e)when(e is IOException or UnauthorizedAccessException or JsonException){}
 }
 /// <summary>
 /// Keeps the rates but marks every observation stale.
 /// </summary>
 public void MarkOffline(){if(Snapshot is null)return;Snapshot=Stale(Snapshot);Changed?.Invoke(this,EventArgs.Empty);}
 /// <summary>
 /// Fetches the latest snapshot and caches it; a failed or missing provider leaves the cached rates,
 /// marked stale. Concurrent calls share one fetch.
 /// </summary>
 public async Task RefreshAsync(CancellationToken token=default)
 {
  await _gate.WaitAsync(token);
  try
  {
   if(fetch is null){await LoadCachedAsync(token);MarkOffline();return;}
   try{Snapshot=await fetch(token);}
   catch(Exception e)when(e is HttpRequestException or IOException or JsonException or InvalidDataException or FormatException||(e is OperationCanceledException&&!token.IsCancellationRequested)){await LoadCachedAsync(token);MarkOffline();return;}
   try{Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);await File.WriteAllTextAsync(cachePath+".tmp",JsonSerializer.Serialize(Snapshot,Json),token);File.Move(cachePath+".tmp",cachePath,true);}
   catch(Exception e)when(e is IOException or UnauthorizedAccessException){}
   Changed?.Invoke(this,EventArgs.Empty);
  }
  finally{_gate.Release();}
 }
 public ConverterQuote? Quote(string source,string target,FxSnapshot? snapshot=null)
 {
  snapshot??=Snapshot;
  if(string.Equals(source,target,StringComparison.OrdinalIgnoreCase)&&source.Length>0)return new ConverterQuote(source,target,1,clock.GetUtcNow(),"identity",false);
  if(snapshot is null||Observe(snapshot,source) is not{} from||Observe(snapshot,target) is not{} to||from.Rate<=0)return null;
  return new ConverterQuote(source,target,to.Rate/from.Rate,from.At<to.At?from.At:to.At,from.Source==to.Source?from.Source:"delayed",from.Stale||to.Stale)
  {SnapshotId=snapshot.Id,RetrievedUtc=snapshot.Retrieved,BaseEffectiveUtc=from.At,QuoteEffectiveUtc=to.At,MixedObservations=from.At!=to.At,DelaySeconds=snapshot.DelaySeconds};
 }
 static FxObservation? Observe(FxSnapshot snapshot,string currency)=>string.Equals(currency,snapshot.Base,StringComparison.OrdinalIgnoreCase)?new FxObservation(1,snapshot.ProviderUpdatedUtc,"daily",false):snapshot.Rates.GetValueOrDefault(currency);
 static FxSnapshot Stale(FxSnapshot snapshot)=>snapshot with{Rates=snapshot.Rates.ToDictionary(x=>x.Key,x=>x.Value with{Stale=true},StringComparer.OrdinalIgnoreCase)};
}

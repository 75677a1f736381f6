/*
 * Keeps the market state for the user's quote currency: the detected country, any manual currency
 * choice and short per-currency histories, all persisted to a versioned JSON cache.
 * InitializeAsync loads that cache once, and RefreshAsync refreshes rates, then location, then
 * history, each with its own throttle. Every path ends in Publish, which rebuilds State through
 * WithQuotes and raises Changed. _gate serialises loading, manual changes and refreshes, while
 * rate-change events from the exchange service only recompute the quotes.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Text.Json;
namespace RenriRio.Infrastructure.Tools;
public sealed class FxMarketService:IDisposable{
 static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 readonly HttpClient http;readonly ExchangeRateService exchange;readonly string folder;
 /// <summary>
 /// _rateAttempts stores the last history fetch attempt per quote, so a failing currency is retried
 /// at most every five minutes.
 /// </summary>
 readonly SemaphoreSlim _gate=new(1,1);readonly Dictionary<string,FxHistory> _histories=[];readonly Dictionary<string,DateTimeOffset> _rateAttempts=[];
 DateTimeOffset Now=>_clock.GetUtcNow();readonly TimeProvider _clock;
 string? _country,_manual;DateTimeOffset _countryChecked,_countryAttempt;bool _loaded,_locationStale,_cacheWritable=true;
 public FxMarketState State{get;private set;}=new(null,null,null,null,"unavailable",false,false,true);
 public event EventHandler? Changed;
 public FxMarketService(HttpClient http,ExchangeRateService exchange,string folder,TimeProvider? clock=null){this.http=http;this.exchange=exchange;this.folder=folder;_clock=clock??TimeProvider.System;exchange.Rates.Changed+=RatesChanged;}
 /// <summary>
 /// A manual choice overrides the currency resolved from the detected country, and null means no
 /// quote can be shown.
 /// </summary>
 string? Quote=>_manual??FxCountryCurrency.Resolve(_country);
 public async Task InitializeAsync(CancellationToken token=default){await _gate.WaitAsync(token);try{if(_loaded)return;
  // The cache is ignored if it is 256,000 bytes or larger or its version is not 2. A future
  // CountryChecked is reset so that the six-hour check fires, and at most ten histories are read
  // before filtering. Read errors are swallowed, so loading still completes.
  try{var p=Path.Combine(folder,"unified-market-v2.json");if(File.Exists(p)&&new FileInfo(p).Length<256_000){var c=JsonSerializer.Deserialize<Cache>(await File.ReadAllTextAsync(p,token),Json);if(c?.Version==2){_country=ValidCountry(c.Country)?c.Country:null;_manual=FxCountryCurrency.IsCurrency(c.ManualCurrency)?c.ManualCurrency:null;_countryChecked=c.CountryChecked<=Now?c.CountryChecked:default;foreach(var h in (c.Histories??[]).Take(10).Where(ValidHistory))_histories[h.Quote]=h;}}}catch(Exception e)when(e is IOException or UnauthorizedAccessException or JsonException or ArgumentException){}_loaded=true;Publish("cached");}finally{_gate.Release();}}
 /// <summary>
 /// Clearing the choice back to Auto resets _countryChecked so the next refresh detects the country
 /// again, subject to the five-minute attempt throttle.
 /// </summary>
 public async Task SetManualAsync(string? currency,CancellationToken token=default){if(currency is not null&&!FxCountryCurrency.IsCurrency(currency))throw new ArgumentException("Choose an ISO currency or Auto.");await InitializeAsync(token);await _gate.WaitAsync(token);try{_manual=currency;if(currency is null)_countryChecked=default;await SaveAsync(token);Publish("cached");}finally{_gate.Release();}}
 /// <summary>
 /// WaitAsync(0) drops the call when another operation holds the gate instead of queueing it.
 /// Country lookup runs only without a manual currency, when forced by reconnect or six hours have
 /// passed, and at least five minutes after the last attempt.
 /// </summary>
 public async Task RefreshAsync(bool online=true,bool reconnect=false,CancellationToken token=default){await InitializeAsync(token);if(!await _gate.WaitAsync(0,token))return;try{if(!online){await exchange.Rates.LoadCachedAsync(token);exchange.Rates.MarkOffline();Publish("offline");return;}await exchange.Rates.RefreshAsync(token);if(_manual is null&&(reconnect||Now-_countryChecked>=TimeSpan.FromHours(6))&&Now-_countryAttempt>=TimeSpan.FromMinutes(5)){_countryAttempt=Now;Publish(State.HistoryStatus,true);try{using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(8));var j=await http.GetFromJsonAsync<JsonElement>("https://api.country.is/",timeout.Token);var c=j.GetProperty("country").GetString()?.ToUpperInvariant();_country=ValidCountry(c)?c:null;_countryChecked=Now;_locationStale=false;await SaveAsync(token);}catch(Exception e)when(IsFetchFailure(e,token)){_locationStale=true;}}
   var quote=Quote;if(quote is null){Publish("unavailable");return;}
   _histories.TryGetValue(quote,out var h);var due=h is null||Now-h.RetrievedUtc>=TimeSpan.FromHours(6);
   var due2=!_rateAttempts.TryGetValue(quote,out var last)||Now-last>=TimeSpan.FromMinutes(5);
   // A fresh history or a recent attempt republishes the current status, except that "offline"
   // becomes "cached".
   if(!due||!due2){Publish(State.HistoryStatus=="offline"?"cached":State.HistoryStatus);return;}
   _rateAttempts[quote]=Now;Publish("cached",true);
   // Only the ten most recently retrieved histories are kept. If the newest day is more than four
   // days before today's UTC date, the status is "delayed".
   try{var days=await exchange.ReadMarketHistoryAsync(quote,DateOnly.FromDateTime(Now.UtcDateTime),token);_histories[quote]=new(quote,Now,days);foreach(var old in _histories.OrderByDescending(x=>x.Value.RetrievedUtc).Skip(10).Select(x=>x.Key).ToArray())_histories.Remove(old);await SaveAsync(token);Publish(days[^1].Date<DateOnly.FromDateTime(Now.UtcDateTime).AddDays(-4)?"delayed":"updated");}catch(Exception e)when(IsFetchFailure(e,token)){Publish("offline");}
  }finally{if(State.Refreshing)Publish("cached");_gate.Release();}
 }
 /// <summary>
 /// A cancellation counts as a fetch failure only when the caller's token is not cancelled, as with
 /// the eight-second timeout. Caller cancellation propagates.
 /// </summary>
 static bool IsFetchFailure(Exception e,CancellationToken token)=>e is HttpRequestException or IOException or InvalidDataException or JsonException or FormatException or InvalidOperationException or OverflowException or KeyNotFoundException||(e is OperationCanceledException&&!token.IsCancellationRequested);
 static bool ValidCountry(string? c)=>c?.Length==2&&c.All(x=>x>='A'&&x<='Z');
 /// <summary>
 /// A history must hold 1 to 11 strictly ascending, distinct dates within ten days before
 /// retrieval. Every rate must be positive and at most one billion, and the quote's own currency
 /// must be exactly 1.
 /// </summary>
 bool ValidHistory(FxHistory h)=>h is not null&&FxCountryCurrency.IsCurrency(h.Quote)&&h.RetrievedUtc<=Now&&h.RetrievedUtc>DateTimeOffset.UnixEpoch&&h.Days is{Length:>0 and <=11}d&&d.All(d=>d is not null&&d.Date<=DateOnly.FromDateTime(h.RetrievedUtc.UtcDateTime)&&d.Date>=DateOnly.FromDateTime(h.RetrievedUtc.UtcDateTime).AddDays(-10)&&d.Usd>0&&d.Sar>0&&d.Aed>0&&d.Usd<=1_000_000_000&&d.Sar<=1_000_000_000&&d.Aed<=1_000_000_000&&(h.Quote!="USD"||d.Usd==1)&&(h.Quote!="SAR"||d.Sar==1)&&(h.Quote!="AED"||d.Aed==1))&&h.Days.Select(d=>d.Date).SequenceEqual(h.Days.Select(d=>d.Date).Distinct().OrderBy(d=>d));
 /// <summary>
 /// Without a history the status becomes "unavailable" unless a fetch is running.
 /// </summary>
 void Publish(string status,bool refreshing=false){var h=Quote is null?null:_histories.GetValueOrDefault(Quote);if(h is null&&!refreshing)status="unavailable";State=WithQuotes(new(_country,_manual,Quote,h,status,refreshing,_locationStale,_cacheWritable){HistoryStatus=status});Changed?.Invoke(this,EventArgs.Empty);}
 /// <summary>
 /// Writing to a temporary file and then moving it over the target means readers never see a
 /// half-written cache. IO failures only clear _cacheWritable.
 /// </summary>
 async Task SaveAsync(CancellationToken token){try{Directory.CreateDirectory(folder);var path=Path.Combine(folder,"unified-market-v2.json");await File.WriteAllTextAsync(path+".tmp",JsonSerializer.Serialize(new Cache(2,_country,_manual,_countryChecked,[.._histories.Values]),Json),token);File.Move(path+".tmp",path,true);_cacheWritable=true;}catch(Exception e)when(e is IOException or UnauthorizedAccessException){_cacheWritable=false;}}
 public void Dispose()=>exchange.Rates.Changed-=RatesChanged;
 void RatesChanged(object? sender,EventArgs args){State=WithQuotes(State);Changed?.Invoke(this,EventArgs.Empty);}
 /// <summary>
 /// No quotes gives "unavailable", and any stale quote gives "stale". If all non-identity sources
 /// are "daily", which includes the case where every quote is identity, the status is "daily",
 /// otherwise "delayed".
 /// </summary>
 FxMarketState WithQuotes(FxMarketState state){var snapshot=exchange.Rates.Snapshot;var quotes=new Dictionary<string,ConverterQuote>();if(state.Quote is not null)foreach(var currency in new[]{"USD","SAR","AED"}){var quote=exchange.Rates.Quote(currency,state.Quote,snapshot);if(quote is not null)quotes[currency]=quote;}var status=quotes.Count==0?"unavailable":quotes.Values.Any(q=>q.Stale)?"stale":quotes.Values.Where(q=>q.Source!="identity").All(q=>q.Source=="daily")?"daily":"delayed";return state with{CurrentQuotes=new ReadOnlyDictionary<string,ConverterQuote>(quotes),Status=status};}
 sealed record Cache(int Version,string? Country,string? ManualCurrency,DateTimeOffset CountryChecked,FxHistory[]? Histories);
}

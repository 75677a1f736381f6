/*
 * Follows the USD rate into one chosen target through a shared exchange service, relaying the
 * service's rate changes as Changed until Dispose detaches the handler; UpdateAsync switches the
 * target, reloads, refreshes, then signals Changed.
 */
namespace RenriRio.Infrastructure.Tools;
public sealed class ToolFxReference:System.IDisposable
{
 public ToolFxReference(ExchangeRateService exchange,string initialTarget="") { _exchange=exchange; Target=initialTarget; exchange.Rates.Changed+=RatesChanged; }
 readonly ExchangeRateService _exchange; public string Target { get;private set; }
 /// <summary>
 /// The checks run in order, so an identity quote reads Local even when stale, and a stale daily
 /// quote reads Stale.
 /// </summary>
 public string State { get { var q=_exchange.Rates.Quote("USD",Target); if(q is null)return"Unavailable"; return q.Source=="identity"?"Local":q.Stale?"Stale":q.Source=="daily"?"Daily Reference":"Delayed";}}
 public ToolExchangeRate? Rate=>_exchange.Cached("USD",Target);
 public event System.EventHandler? Changed;
 void RatesChanged(object? sender,System.EventArgs args)=>Changed?.Invoke(this,System.EventArgs.Empty);
 public async System.Threading.Tasks.Task UpdateAsync(string target,bool force=false,System.Threading.CancellationToken token=default){Target=target;await _exchange.LoadAsync(token);await _exchange.Rates.RefreshAsync(token);Changed?.Invoke(this,System.EventArgs.Empty);}
 public void Dispose()=>_exchange.Rates.Changed-=RatesChanged;
}

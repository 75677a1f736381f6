/*
 * Tracks one long-running operation per async flow, so deep code can report progress, honour pause
 * and cancellation, and stop early on low memory without passing objects around. Creating an
 * OperationExecution makes it the current scope, and Dispose restores the previous one, so scopes
 * must be disposed in reverse order. Report first runs Checkpoint, which covers cancellation,
 * memory and any pause, and then Publish maps the percent into the active Range before calling the
 * scope's callback.
 */
namespace RenriRio.Core.Diagnostics;

public sealed record OperationProgressUpdate(string Stage, string Detail, double Percent, int Completed = 0, int Total = 0, string Unit = "steps");
public sealed class OperationExecution:IDisposable{
 static readonly AsyncLocal<OperationExecution?> CurrentScope=new();
 static readonly AsyncLocal<(double S,double E)?> ProgressRange=new();
 readonly OperationExecution? previous;readonly Action<OperationProgressUpdate> progress;readonly Action<bool> pausedChanged;readonly CancellationToken token;readonly object gate=new();
 TaskCompletionSource<bool>? resume;OperationProgressUpdate? latest;
 public OperationExecution(Action<OperationProgressUpdate> progress,Action<bool> pausedChanged,CancellationToken token){previous=CurrentScope.Value;CurrentScope.Value=this;this.progress=progress;this.pausedChanged=pausedChanged;this.token=token;}
 /// <summary>
 /// A pending completion source stands for a pause, and repeated requests reuse it. Continuations
 /// run asynchronously, so the operation does not resume inside the Resume call.
 /// </summary>
 public void RequestPause(){lock(gate)resume??=new(TaskCreationOptions.RunContinuationsAsynchronously);}
 public void Resume(){TaskCompletionSource<bool>? value;lock(gate){value=resume;resume=null;}value?.TrySetResult(true);pausedChanged(false);}
 /// <summary>
 /// Returns at once when no pause is pending. Otherwise it reports the paused state, waits for
 /// Resume or cancellation, and then checks the token again.
 /// </summary>
 public async Task WaitAsync(){token.ThrowIfCancellationRequested();Task? current;lock(gate)current=resume?.Task;if(current==null)return;pausedChanged(true);await current.WaitAsync(token).ConfigureAwait(false);token.ThrowIfCancellationRequested();}
 public static void Checkpoint(CancellationToken token=default){token.ThrowIfCancellationRequested();OperationMemory.Check();CurrentScope.Value?.WaitAsync().GetAwaiter().GetResult();}
 public static void Report(string stage,string detail,double percent,int completed=0,int total=0,string unit="steps"){Checkpoint();Publish(stage,detail,percent,completed,total,unit);}
 public static void ReportCommitted(string stage,string detail,double percent)=>Publish(stage,detail,percent,6,6);
 /// <summary>
 /// Example: inside Range(50,100) and then Range(0,50), the window is 50 to 75, so a percent of 40
 /// publishes 60. Outside any Range the percent passes through unclamped.
 /// </summary>
 static void Publish(string stage,string detail,double percent,int completed,int total,string unit="steps"){double absolute=ProgressRange.Value is var range&&range.HasValue?range.Value.S+(range.Value.E-range.Value.S)*Math.Clamp(percent,0,100)/100:percent;if(CurrentScope.Value is {}scope){var update=new OperationProgressUpdate(stage,detail,absolute,completed,total,unit);Volatile.Write(ref scope.latest,update);scope.progress(update);}}
 public static IDisposable Range(double start,double end)=>new RangeScope(start,end);
 sealed class RangeScope:IDisposable{
  readonly (double S,double E)?previous=ProgressRange.Value;
  /// <summary>
  /// Start and end are percents of the enclosing window, which defaults to 0 to 100, and become
  /// absolute values here.
  /// </summary>
  public RangeScope(double start,double end){var (S,E)=previous??(0,100);ProgressRange.Value=(S+(E-S)*start/100,S+(E-S)*end/100);}
  public void Dispose()=>ProgressRange.Value=previous;
 }
 public static void ReportRecovery(){if(CurrentScope.Value is {}scope)scope.progress(new("Retrying file access","",Volatile.Read(ref scope.latest)?.Percent??0,0,0,"recovery"));}
 public static async Task<T> InRangeAsync<T>(double start,double end,Func<Task<T>>action){using var _=Range(start,end);return await action().ConfigureAwait(false);}
 public void Dispose(){Resume();CurrentScope.Value=previous;}
}
public static class OperationMemory{
 [ThreadStatic]static long nextCheck;
 /// <summary>
 /// Runs the check at most once every 750 ms per thread. The reserve is one sixteenth of available
 /// memory, clamped to 32 to 192 MiB, so 8 GiB gives 192 MiB. It throws only if free memory is
 /// still at or below the reserve after a forced collection.
 /// </summary>
 public static void Check(){long tick=Environment.TickCount64;if(tick<nextCheck)return;nextCheck=tick+750;var info=GC.GetGCMemoryInfo();if(info.TotalAvailableMemoryBytes<=0)return;long reserve=Math.Clamp(info.TotalAvailableMemoryBytes/16,32L<<20,192L<<20);long free=info.TotalAvailableMemoryBytes-GC.GetTotalMemory(false);if(free>reserve)return;free=info.TotalAvailableMemoryBytes-GC.GetTotalMemory(true);if(free<=reserve)throw new InsufficientMemoryException("Insufficient memory to complete this stage safely. Close other applications and retry.");}
}

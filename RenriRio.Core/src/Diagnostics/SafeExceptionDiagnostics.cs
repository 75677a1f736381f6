/*
 * Builds a text report of an exception and its inner exceptions, walking them breadth-first. It
 * writes only type names, HRESULTs and the method names of stack frames, never messages.
 */
using System.Diagnostics;
using System.Text;

namespace RenriRio.Core.Diagnostics;

public static class SafeExceptionDiagnostics{
 /// <summary>
 /// Reference identity stops cycles. The walk ends after 16 distinct exceptions, with 40 frames
 /// each and 16 inner exceptions per AggregateException.
 /// </summary>
 public static string Describe(Exception error){ArgumentNullException.ThrowIfNull(error);var text=new StringBuilder();var queue=new Queue<Exception>();var seen=new HashSet<Exception>(ReferenceEqualityComparer.Instance);queue.Enqueue(error);while(queue.TryDequeue(out var item)&&seen.Count<16){if(!seen.Add(item))continue;text.AppendLine($"{item.GetType().FullName}; HRESULT=0x{item.HResult:X8}");foreach(var frame in new StackTrace(item,false).GetFrames().Take(40)){var method=frame.GetMethod();if(method!=null)text.AppendLine($"  at {method.DeclaringType?.FullName}.{method.Name}");}if(item is AggregateException aggregate)foreach(var inner in aggregate.InnerExceptions.Take(16))queue.Enqueue(inner);else if(item.InnerException!=null)queue.Enqueue(item.InnerException);}return text.ToString();}
}

/*
 * Lets a user press on a row's checkbox and drag across rows to give every row crossed the same
 * checked state. A press on an accepted checkbox fixes the new value and starts a drag with mouse
 * capture. Each row reached is recorded once and batched. A Render-priority flush turns each batch
 * into a job. A single async pump runs the jobs one at a time through the caller's apply delegate.
 * Any collection change other than Replace bumps a version counter, so queued jobs from before it
 * are dropped. A timer scrolls the list while the pointer sits near its top or bottom edge.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TreeViewItem=System.Windows.Controls.TreeViewItem;

namespace RenriRio.Wpf.Controls;

internal sealed class CheckboxRangeSelection
{
    private readonly ItemsControl host; private readonly Func<CheckBox,bool> accepts; private readonly Func<object,int[],bool,Task> apply; private readonly Action<Exception> failed;
    private readonly DispatcherTimer scroll; private readonly HashSet<int> visited=new(); private readonly List<int> pending=new(); private readonly Dictionary<int,bool> intended=new();
    /// <summary>
    /// The version is stamped on each job, and the pump skips any job whose stamp no longer
    /// matches. The intended map remembers values that were requested but may not yet have reached
    /// the checkboxes.
    /// </summary>
    private readonly Queue<(object Source,int[] Indices,bool Selected,int Version)> jobs=new(); private int version; private object? source; private bool active,selected,scheduled,running; private int previous; private double gutterX;
    public bool IsActive => active || running || pending.Count>0;
    public CheckboxRangeSelection(ItemsControl host,Func<CheckBox,bool> accepts,Func<object,int[],bool,Task> apply,Action<Exception> failed)
    {this.host=host;this.accepts=accepts;this.apply=apply;this.failed=failed;scroll=new(DispatcherPriority.Input,host.Dispatcher){Interval=TimeSpan.FromMilliseconds(40)};host.PreviewMouseLeftButtonDown+=Down;host.PreviewMouseMove+=(_,e)=>{if(!active)return;if(e.LeftButton!=MouseButtonState.Pressed){End();return;}Extend(e.GetPosition(host));e.Handled=true;};host.PreviewMouseLeftButtonUp+=(_,e)=>{if(!active)return;Extend(e.GetPosition(host));End();e.Handled=true;};host.LostMouseCapture+=(_,_)=>End();host.Unloaded+=(_,_)=>End();host.PreviewKeyDown+=(_,e)=>{if(active&&e.Key==Key.Escape){End();e.Handled=true;}};scroll.Tick+=(_,_)=>Scroll();((INotifyCollectionChanged)host.Items).CollectionChanged+=(_,e)=>{if(e.Action==NotifyCollectionChangedAction.Replace)return;version++;pending.Clear();jobs.Clear();intended.Clear();End();};}
    /// <summary>
    /// The new value is the opposite of the row's intended state when one is pending, and otherwise
    /// of its checkbox. For example, a row whose box still shows unchecked but was just queued as
    /// checked flips to unchecked. gutterX keeps the checkbox's horizontal centre so that later hit
    /// tests follow the checkbox column wherever the pointer drifts sideways.
    /// </summary>
    private void Down(object sender,MouseButtonEventArgs e){if(e.Handled||Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))return;var box=Parent<CheckBox>(e.OriginalSource as DependencyObject);if(box is null||!box.IsEnabled||!accepts(box))return;var index=RowIndex(box);if(index<0)return;var value=!(intended.TryGetValue(index,out var v)?v:box.IsChecked==true);End();source=host.ItemsSource??(object)host.Items;selected=value;active=true;previous=index;visited.Clear();gutterX=box.TranslatePoint(new(box.ActualWidth/2,0),host).X;Add(index);Keyboard.Focus(host);Mouse.Capture(host,CaptureMode.SubTree);scroll.Start();e.Handled=true;}
    private int RowIndex(DependencyObject? hit){var container=hit is null?null:ItemsControl.ContainerFromElement(host,hit);return container is null?-1:host.ItemContainerGenerator.IndexFromContainer(container);}
    /// <summary>
    /// A fast drag can skip rows between mouse events. Traverse fills the gap: a move from row 3 to
    /// row 7 adds 3 through 7, and the visited set stops rows from being added twice.
    /// </summary>
    private void Extend(Point point){if(source!=(host.ItemsSource??(object)host.Items)){End();return;}var index=RowIndex(host.InputHitTest(new(gutterX,point.Y)) as DependencyObject);if(index<0)return;foreach(var i in Traverse(previous,index))Add(i);previous=index;}
    internal static IEnumerable<int> Traverse(int from, int to) { for (var i=Math.Min(from,to);i<=Math.Max(from,to);i++) yield return i; }
    /// <summary>
    /// Only the first Add in a burst schedules a Flush, so rows added before the dispatcher runs it
    /// share one job.
    /// </summary>
    private void Add(int index){if(!visited.Add(index))return;intended[index]=selected;pending.Add(index);if(scheduled)return;scheduled=true;host.Dispatcher.BeginInvoke(DispatcherPriority.Render,Flush);}
    private void Flush(){scheduled=false;if(pending.Count>0&&source is not null){jobs.Enqueue((source,pending.ToArray(),selected,version));pending.Clear();}Pump();}
    /// <summary>
    /// The running flag keeps a single pump loop, so apply calls never overlap. Cancellation of one
    /// job is ignored. Any other failure clears the queue, ends the drag and is passed to failed.
    /// Intended values are cleared only once nothing is dragging or pending.
    /// </summary>
    private async void Pump(){if(running)return;running=true;try{while(jobs.TryDequeue(out var job))if(job.Version==version&&job.Source==(host.ItemsSource??(object)host.Items))try{await apply(job.Source,job.Indices,job.Selected);}catch(OperationCanceledException){}}catch(Exception ex){jobs.Clear();End();failed(ex);}finally{running=false;if(!active&&pending.Count==0)intended.Clear();}}
    /// <summary>
    /// Flush runs before visited is cleared, so the rows of the last batch are still queued when
    /// the drag ends.
    /// </summary>
    private void End(){if(!active)return;active=false;scroll.Stop();Flush();visited.Clear();if(ReferenceEquals(Mouse.Captured,host))Mouse.Capture(null);}
    /// <summary>
    /// Within 24 px of the viewport's top or bottom edge it scrolls one line. The hit point is then
    /// clamped at least 28 px inside the viewport, so Extend finds a row that is actually shown.
    /// </summary>
    private void Scroll(){if(!active)return;if(Mouse.LeftButton!=MouseButtonState.Pressed){End();return;}var point=Mouse.GetPosition(host);var view=FindScroll(host);if(view is null)return;var top=view.TranslatePoint(new(0,0),host).Y;var bottom=top+view.ActualHeight;if(point.Y<top+24)view.LineUp();else if(point.Y>bottom-24)view.LineDown();else return;Extend(new(gutterX,Math.Clamp(point.Y,top+28,Math.Max(top+28,bottom-28))));}
    private static ScrollViewer? FindScroll(DependencyObject root){if(root is ScrollViewer viewer)return viewer;for(var i=0;i<VisualTreeHelper.GetChildrenCount(root);i++){var found=FindScroll(VisualTreeHelper.GetChild(root,i));if(found is not null)return found;}return null;}
    /// <summary>
    /// Non-visual nodes such as text content have no visual parent, so the walk falls back to the
    /// logical tree for them.
    /// </summary>
    private static T? Parent<T>(DependencyObject? node) where T:DependencyObject{while(node is not null){if(node is T hit)return hit;node=node is Visual?VisualTreeHelper.GetParent(node):LogicalTreeHelper.GetParent(node);}return null;}
}

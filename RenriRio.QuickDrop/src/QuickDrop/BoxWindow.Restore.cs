/*
 * Restores the main application from the drop box, provides the box's button, folder and file
 * helpers, keeps the window pinned to a remembered opening point on one monitor, and keeps
 * foreground colours readable against whatever sits behind the window. RestoreMainAsync finds a
 * running main session, or starts one and polls for it, then sends a command over its pipe and
 * hides the box only when the reply is Ok. Placement works in two steps: RememberAnchor records
 * the opening point, and FitAtAnchor then ClampToMonitor move the native window back onto it
 * within the monitor work area. Window, system and global WinEvent notifications all call
 * QueueForegroundContrast, which restarts contrastDelay so that a burst of changes ends in a
 * single UpdateForegroundContrast pass.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RenriRio.LocalBridge;

namespace RenriRio.QuickDrop;
public sealed partial class BoxWindow : Window{
 /// <summary>
 /// The shellCommands semaphore allows one restore at a time, and allowShutdown ends the call early
 /// after releasing it. uiState is set to Waiting for the duration. In finally it goes back to the
 /// previous state only if it is still Waiting, so a state set by other code during the restore is
 /// kept. Any failure is caught, shown in the box, and the window is made visible again.
 /// </summary>
 async Task RestoreMainAsync(bool openProject=false,ActivationReason reason=ActivationReason.Startup,BridgeMessage? request=null){
  QuickDropCommandTrace.Write("restore-selected",0,transitionPending?"transition-pending":"ready");
  // If lifetime is cancelled, this throws before the try block, so finally never releases a slot
  // that was not taken.
  await shellCommands.WaitAsync(lifetime.Token);
  if(allowShutdown){shellCommands.Release();return;}
  var previousState=uiState;restoringMain=true;uiState=QuickDropUiState.Waiting;SetArrowMotion();
  try{
   AnimateBoxAsync(restoring:true);
   var point=Opening();
   // An explicit request wins. Otherwise openProject with a non-empty job ProjectPath sends
   // "open-job" with the job id. Every other case sends "restore" with the opening point
   // coordinates and the given reason.
   var command=request??(openProject&&job?.ProjectPath is {Length:>0}?new BridgeMessage("open-job",job.Id.ToString(),0,0,false,null,null,null,ActivationReason.PrimaryClick):new BridgeMessage("restore",null,point.X,point.Y,false,null,null,null,reason));
   // Discovery runs off the UI thread and first tries the pipe saved from the last successful
   // restore.
   var session=await Task.Run(()=>MainSessionDiscovery.Find(saved.Context?.MainPipe));
   if(session==null){
    var directory=ReleaseLayout.ApplicationDirectory();
    var main=ReleaseLayout.SiblingExecutable("MEP RalviNo.exe");
    if(!File.Exists(main))throw new FileNotFoundException("The paired MEP RalviNo executable is missing from this release.");
    var startup=new ProcessStartInfo(main){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=directory};
    startup.ArgumentList.Add("--activation=CrashRecovery");
    startup.ArgumentList.Add("--route=home-hero");
    // A launched process is kept in startingMain, so repeated restores while it is still running
    // do not start a second copy.
    if(startingMain==null||startingMain.HasExited){
     startingMain?.Dispose();
     var process=await Task.Run(()=>Process.Start(startup));
     startingMain=process??throw new IOException("The full application could not be started.");
     QuickDropCommandTrace.Write("main-started",startingMain.Id,"");
    }
    // Polls up to 100 times with a 150 ms delay, about 15 seconds in total. Find(null) accepts any
    // session here rather than only the saved pipe.
    for(var attempt=0;attempt<100&&session==null;attempt++){
     await Task.Delay(150);
     session=await Task.Run(()=>MainSessionDiscovery.Find(null));
    }
   }
   if(session==null)throw new IOException("The main session is not ready. Retry restore.");
   // The found pipe is saved into Context, which gets a default "reveal" message if there is none,
   // and persisted so the next restore looks there first.
   saved=saved with{Context=(saved.Context??new BridgeMessage("reveal",null,0,0,false,null,null,null,ActivationReason.Startup))with{MainPipe=session.Pipe}};Persist();
   GrantMainForeground(session.Pid);
   QuickDropCommandTrace.Write("restore-sent",session.Pid,"");
   // A reply that is not Ok becomes an IOException carrying its Detail text, and the catch block
   // shows it.
   var reply=await LocalPipe.SendAsync(session.Pipe,command,20000);
   if(!reply.Ok)throw new IOException(reply.Detail??"The full application is busy.");
   Hide();QuickDropCommandTrace.Write("restore-complete",session.Pid,"");
  }catch(Exception exception){QuickDropCommandTrace.Write("restore-error",0,exception.GetType().Name);Show();ShowError(L("Restore unavailable. Retry — the existing session was not restarted. ","تعذر الاسترجاع. أعد المحاولة؛ لم تتم إعادة تشغيل الجلسة. ")+exception.Message);}
  finally{restoringMain=false;if(uiState==QuickDropUiState.Waiting)uiState=previousState;shellCommands.Release();}
 }
 /// <summary>
 /// Missing paths throw, and the ActionButton click handler turns that into ShowError. The work is
 /// synchronous but returns a Task to fit Func&lt;Task&gt;.
 /// </summary>
 static Task OpenFolderAsync(string path){if(!Directory.Exists(path))throw new DirectoryNotFoundException(path);Process.Start(new ProcessStartInfo("explorer.exe"){UseShellExecute=true,ArgumentList={path}});return Task.CompletedTask;}
 Task OpenFileAsync(string path){if(!File.Exists(path))throw new FileNotFoundException(L("The generated Breakdown is no longer available.","ملف البريكدون الناتج لم يعد متاحًا."),path);Process.Start(new ProcessStartInfo(path){UseShellExecute=true});return Task.CompletedTask;}
 /// <summary>
 /// Returns null when the dialog is cancelled. InitialDirectory is used only if it still exists.
 /// </summary>
 string? ChooseFolder(string title,string initial){var dialog=new Microsoft.Win32.OpenFolderDialog{Title=title,InitialDirectory=Directory.Exists(initial)?initial:null,Multiselect=false};return dialog.ShowDialog(this)==true?dialog.FolderName:null;}
 /// <summary>
 /// Hover changes only in the Ready or Hover states. Passing null to BeginAnimation removes any
 /// running scale animation, because an active animation would otherwise override the local ScaleX
 /// and ScaleY values set next.
 /// </summary>
 void Hover(bool on){if(uiState is not (QuickDropUiState.Ready or QuickDropUiState.Hover))return;uiState=on?QuickDropUiState.Hover:QuickDropUiState.Ready;arrow.Opacity=on?.72:.45;var scale=(ScaleTransform)box.RenderTransform;scale.BeginAnimation(ScaleTransform.ScaleXProperty,null);scale.BeginAnimation(ScaleTransform.ScaleYProperty,null);scale.ScaleX=scale.ScaleY=on?1.025:1;SetArrowMotion();}
 static TextBlock Text(string value,double size,string color,bool bold=false,Thickness? margin=null)=>new(){Text=value,FontSize=size,Foreground=Brush(color),FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,TextWrapping=TextWrapping.Wrap,Margin=margin??new Thickness(),LineHeight=size*1.45};
 /// <summary>
 /// Exceptions from action are caught in the async click handler and shown with ShowError, so they
 /// never leave the async void lambda.
 /// </summary>
 Button ActionButton(string label,Func<Task> action,bool primary=false){var b=new Button{Content=Text(label,12,primary?"#FFFFFF":"#123966",true),Background=primary?new LinearGradientBrush(Color.FromRgb(0,130,255),Color.FromRgb(0,70,228),30):Brush("#B0F7FBFF"),BorderBrush=Brush(primary?"#3F9BFF":"#C7DCFA"),Padding=new Thickness(14,7,14,7),Margin=new Thickness(2,3,2,4),MinHeight=29,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,Effect=new System.Windows.Media.Effects.DropShadowEffect{Color=Color.FromRgb(12,69,148),BlurRadius=8,ShadowDepth=3,Opacity=.17}};
  b.Click+=async(_,_)=>{try{await action();}catch(Exception exception){ShowError(exception.Message);}};return b;}
 void AddButton(string label,Func<Task> action,bool primary=false)=>panel.Children.Add(ActionButton(label,action,primary));
 /// <summary>
 /// A smaller and lighter variant of ActionButton. It overrides the background, height, padding and
 /// margin after creation.
 /// </summary>
 void Link(string label,Func<Task> action){var b=ActionButton(label,action);b.Background=Brush("#99F7FBFF");b.MinHeight=23;b.Padding=new Thickness(10,3,10,3);b.Margin=new Thickness(2,2,2,2);panel.Children.Add(b);}
 /// <summary>
 /// Replaces the default button chrome with a rounded Border. Background, BorderBrush and Padding
 /// are bound from the templated Button, so the values set in ActionButton and Link show through.
 /// </summary>
 static Style ButtonStyle(){
  var style=new Style(typeof(Button));
  style.Setters.Add(new Setter(FrameworkElement.CursorProperty,System.Windows.Input.Cursors.Hand));
  var template=new ControlTemplate(typeof(Button));
  var border=new FrameworkElementFactory(typeof(Border));
  border.SetValue(Border.CornerRadiusProperty,new CornerRadius(12));
  border.SetValue(Border.BorderThicknessProperty,new Thickness(1));
  border.SetBinding(Border.BackgroundProperty,new System.Windows.Data.Binding("Background"){RelativeSource=new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)});
  border.SetBinding(Border.BorderBrushProperty,new System.Windows.Data.Binding("BorderBrush"){RelativeSource=new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)});
  border.SetBinding(Border.PaddingProperty,new System.Windows.Data.Binding("Padding"){RelativeSource=new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)});
  var presenter=new FrameworkElementFactory(typeof(ContentPresenter));
  presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty,System.Windows.HorizontalAlignment.Center);
  presenter.SetValue(FrameworkElement.VerticalAlignmentProperty,System.Windows.VerticalAlignment.Center);
  border.AppendChild(presenter);
  template.VisualTree=border;
  var hover=new Trigger{Property=UIElement.IsMouseOverProperty,Value=true};
  hover.Setters.Add(new Setter(OpacityProperty,.9));
  template.Triggers.Add(hover);
  var focus=new Trigger{Property=UIElement.IsKeyboardFocusedProperty,Value=true};
  focus.Setters.Add(new Setter(Control.BorderBrushProperty,Brush("#00B6FF")));
  template.Triggers.Add(focus);
  style.Setters.Add(new Setter(Control.TemplateProperty,template));
  return style;
 }
 /// <summary>
 /// movingBoxWindow blocks fitting and contrast updates during DragMove. The anchor is recorded
 /// first so that ClampToMonitor picks the monitor under the new opening point. It is then recorded
 /// again, with persist, after clamping.
 /// </summary>
 void DragBoxWindow(){movingBoxWindow=true;contrastDelay.Stop();try{DragMove();}finally{movingBoxWindow=false;RememberAnchor();ClampToMonitor();RememberAnchor(true);QueueForegroundContrast();}}
 /// <summary>
 /// Does nothing before the window is loaded. With persist it also writes the opening point into
 /// saved as BoxOpeningX and BoxOpeningY.
 /// </summary>
 void RememberAnchor(bool persist=false){
  if(!IsLoaded)return;
  anchor=Opening();hasAnchor=true;
  if(persist){saved=saved with{BoxOpeningX=anchor.X,BoxOpeningY=anchor.Y};Persist();}
 }
 void Place(double x,double y){
  anchor=new Point(x,y);hasAnchor=true;FitAtAnchor();
 }
 /// <summary>
 /// Moves the window by the gap between the anchor and the current opening point. Example:
 /// rect.Left 100, anchor.X 500, current.X 480 gives a new left of 120. The fitting flag stops
 /// re-entry while SetWindowPos raises location and size events.
 /// </summary>
 void FitAtAnchor(){
  if(movingBoxWindow||fitting||!hasAnchor||ActualWidth<=0||ActualHeight<=0)return;
  fitting=true;
  try{
   var handle=new System.Windows.Interop.WindowInteropHelper(this).Handle;
   if(handle==nint.Zero||!GetWindowRect(handle,out var rect))return;
   var current=Opening();
   SetWindowPos(handle,nint.Zero,(int)Math.Round(rect.Left+anchor.X-current.X),(int)Math.Round(rect.Top+anchor.Y-current.Y),0,0,21u);
   ClampToMonitor();
  }finally{fitting=false;}
 }
 void ClampToMonitor(){
  var handle=new System.Windows.Interop.WindowInteropHelper(this).Handle;
  if(handle==nint.Zero||!GetWindowRect(handle,out var rect))return;
  var information=new MonitorInfo{Size=Marshal.SizeOf<MonitorInfo>()};
  // When an anchor exists, the monitor is chosen by the anchor point rather than by the window, so
  // a window that is partly off-screen follows its opening point.
  var monitor=hasAnchor?MonitorFromPoint(new NativePoint((int)anchor.X,(int)anchor.Y),2u):MonitorFromWindow(handle,2u);
  if(!GetMonitorInfo(monitor,ref information))return;
  var dpi=VisualTreeHelper.GetDpi(this);
  // The work area is in device pixels and is divided by the DPI scale to give WPF units. For
  // example, 2880 px at scale 1.5 gives a MaxWidth of 1920.
  MaxWidth=(information.Work.Right-information.Work.Left)/dpi.DpiScaleX;
  MaxHeight=(information.Work.Bottom-information.Work.Top)/dpi.DpiScaleY;
  // Math.Max keeps the upper bound at or above the lower one when the window is wider than the
  // work area, which pins it to the left edge instead of making Math.Clamp throw. Example: work
  // area 0..1920, width 400, left 1700 gives 1520.
  var left=Math.Clamp(rect.Left,information.Work.Left,Math.Max(information.Work.Left,information.Work.Right-(rect.Right-rect.Left)));
  var top=Math.Clamp(rect.Top,information.Work.Top,Math.Max(information.Work.Top,information.Work.Bottom-(rect.Bottom-rect.Top)));
  if(left!=rect.Left||top!=rect.Top){
   SetWindowPos(handle,nint.Zero,left,top,0,0,21u);
   // The anchor is re-read after a clamp move so later fits target the clamped position.
   anchor=Opening();
  }
 }
 /// <summary>
 /// Handle-dependent hooks are installed in SourceInitialized. contrastCallback is kept in a field
 /// so the delegate passed to native code stays referenced. The callback ignores events from this
 /// thread, so the window's own changes do not queue work again. Closed undoes every subscription
 /// made here.
 /// </summary>
 void InitializeForegroundContrast(){
  contrastDelay.Tick+=(_,_)=>{contrastDelay.Stop();UpdateForegroundContrast();};
  Loaded+=(_,_)=>QueueForegroundContrast();
  LocationChanged+=(_,_)=>QueueForegroundContrast();
  SizeChanged+=(_,_)=>QueueForegroundContrast();
  DpiChanged+=(_,_)=>QueueForegroundContrast();
  IsVisibleChanged+=(_,_)=>QueueForegroundContrast();
  SourceInitialized+=(_,_)=>{
   contrastSource=System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle);
   contrastSource?.AddHook(ContrastWindowMessage);
   contrastCallback=(_,_,_,_,_,processThread,_)=>{if(!contrastClosed&&processThread!=GetCurrentThreadId())QueueExternalForegroundContrast();};
   // Each pair is a minimum and maximum WinEvent id. Only hooks that return a nonzero handle are
   // kept for unhooking.
   foreach(var range in new[]{(3u,3u),(0x8002u,0x8003u),(0x800Bu,0x800Bu)}){
    var hook=SetWinEventHook(range.Item1,range.Item2,nint.Zero,contrastCallback,0,0,0);
    if(hook!=nint.Zero)contrastHooks.Add(hook);
   }
  };
  // Notices when Background is replaced. The direct call that follows attaches to the brush that
  // is already set.
  System.ComponentModel.DependencyPropertyDescriptor.FromProperty(BackgroundProperty,typeof(Window))?.AddValueChanged(this,ContrastBackgroundChanged);
  ContrastBackgroundChanged(this,EventArgs.Empty);
  Microsoft.Win32.SystemEvents.UserPreferenceChanged+=ContrastUserPreferenceChanged;
  Microsoft.Win32.SystemEvents.DisplaySettingsChanged+=ContrastDisplayChanged;
  Closed+=(_,_)=>{
   contrastClosed=true;
   contrastDelay.Stop();
   contrastSource?.RemoveHook(ContrastWindowMessage);
   foreach(var hook in contrastHooks)UnhookWinEvent(hook);
   contrastHooks.Clear();
   System.ComponentModel.DependencyPropertyDescriptor.FromProperty(BackgroundProperty,typeof(Window))?.RemoveValueChanged(this,ContrastBackgroundChanged);
   if(observedBackground is{IsFrozen:false})observedBackground.Changed-=ContrastBrushChanged;
   Microsoft.Win32.SystemEvents.UserPreferenceChanged-=ContrastUserPreferenceChanged;
   Microsoft.Win32.SystemEvents.DisplaySettingsChanged-=ContrastDisplayChanged;
  };
 }
 /// <summary>
 /// Moves the Changed subscription from the old brush to the new one. Frozen brushes cannot change,
 /// so they get no subscription.
 /// </summary>
 void ContrastBackgroundChanged(object? sender,EventArgs e){
  if(observedBackground is{IsFrozen:false})observedBackground.Changed-=ContrastBrushChanged;
  observedBackground=Background;
  if(observedBackground is{IsFrozen:false})observedBackground.Changed+=ContrastBrushChanged;
  QueueForegroundContrast();
 }
 void ContrastBrushChanged(object? sender,EventArgs e){QueueForegroundContrast();}
 /// <summary>
 /// System events go through the dispatcher path rather than touching the timer directly.
 /// </summary>
 void ContrastUserPreferenceChanged(object? sender,Microsoft.Win32.UserPreferenceChangedEventArgs e){QueueExternalForegroundContrast();}
 void ContrastDisplayChanged(object? sender,EventArgs e){QueueExternalForegroundContrast();}
 nint ContrastWindowMessage(nint hwnd,int message,nint wParam,nint lParam,ref bool handled){
  const int SettingChanged=0x001A,DisplayChanged=0x007E,DpiChanged=0x02E0,ThemeChanged=0x031A,CompositionChanged=0x031E;
  if(message is SettingChanged or DisplayChanged or DpiChanged or ThemeChanged or CompositionChanged)QueueForegroundContrast();
  return 0;
 }
 void QueueForegroundContrast(){
  if(contrastClosed||movingBoxWindow||!IsLoaded||!IsVisible)return;
  contrastDelay.Stop();contrastDelay.Start();
 }
 void QueueExternalForegroundContrast(){
  // The Interlocked flag merges many hook callbacks into one Background-priority dispatcher item.
  // The flag is cleared when that item runs, and nothing is queued once dispatcher shutdown has
  // begun.
  if(contrastClosed||movingBoxWindow||Dispatcher.HasShutdownStarted||Dispatcher.HasShutdownFinished||Interlocked.CompareExchange(ref externalContrastPending,1,0)!=0)return;
  Dispatcher.BeginInvoke(DispatcherPriority.Background,new Action(()=>{Interlocked.Exchange(ref externalContrastPending,0);QueueForegroundContrast();}));
 }
 /// <summary>
 /// Cache entries for elements no longer listed are dropped first. For each element with a size, a
 /// desired colour is chosen: blue for brand parts or a checked mode, light for decorative parts,
 /// slate otherwise. The required contrast is 4.5 for text, 1.3 for decorative parts and 3 for
 /// other shapes, and QuickDropContrastPalette picks a colour against the sampled backgrounds.
 /// </summary>
 void UpdateForegroundContrast(){
  if(contrastClosed||movingBoxWindow||!IsVisible||!IsLoaded)return;
  var parts=upperForegroundParts.ToArray();
  var elements=parts.Select(part=>part.Element).ToArray();
  foreach(var key in contrastCache.Keys.Where(element=>!elements.Contains(element)).ToArray())contrastCache.Remove(key);
  foreach(var part in parts){
   var element=part.Element;
   if(element.ActualWidth<=0||element.ActualHeight<=0)continue;
   var backgrounds=BackgroundSamples(element);
   var desired=part.Brand||part.Mode?.IsChecked==true?Color.FromRgb(0,109,255):part.Decorative?Color.FromRgb(211,223,234):Color.FromRgb(72,100,134);
   var minimumContrast=element is TextBlock?4.5:part.Decorative?1.3:3;
   var color=QuickDropContrastPalette.Choose(backgrounds,desired,minimumContrast);
   // A halo is used when the window background is not a fully opaque solid colour, or when the
   // chosen colour still misses the minimum against any sample.
   var definiteAreaPixels=!(Background is SolidColorBrush{Color.A:255}&&Background.Opacity==1)||backgrounds.Any(background=>QuickDropContrastPalette.Ratio(color,background)<minimumContrast);
   // Elements whose colour and halo are unchanged are skipped, so brushes and effects are not
   // rebuilt on every pass.
   if(contrastCache.TryGetValue(element,out var cached)&&cached.Color==color&&cached.Shadow==definiteAreaPixels)continue;
   contrastCache[element]=(color,definiteAreaPixels);
   var brush=new SolidColorBrush(color);
   brush.Freeze();
   if(element is TextBlock text)text.Foreground=brush;
   else if(element is System.Windows.Shapes.Shape shape){if(part.Fill)shape.Fill=brush;else shape.Stroke=brush;}
   // The halo takes the opposite tone: black for colours with luminance above 0.35, white
   // otherwise.
   element.Effect=definiteAreaPixels?new System.Windows.Media.Effects.DropShadowEffect{Color=QuickDropContrastPalette.Luminance(color)>.35?Colors.Black:Colors.White,BlurRadius=2,ShadowDepth=0,Opacity=1,RenderingBias=System.Windows.Media.Effects.RenderingBias.Performance}:null;
  }
 }
 /// <summary>
 /// Yields the visual tree depth-first, each child before its own descendants, by recursion.
 /// </summary>
 static System.Collections.Generic.IEnumerable<DependencyObject> Descendants(DependencyObject parent){
  for(var index=0;index<VisualTreeHelper.GetChildrenCount(parent);index++){
   var child=VisualTreeHelper.GetChild(parent,index);
   yield return child;
   foreach(var descendant in Descendants(child))yield return descendant;
  }
 }
}

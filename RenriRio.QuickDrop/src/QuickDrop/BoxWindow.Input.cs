/*
 * Handles the window's keyboard shortcuts, its startup, and the handoff of an export to the main
 * application. At startup the window shows the home view, positions itself, and signals that it is
 * ready. It then reloads any saved active job and either polls the main session over its pipe or
 * attaches to a worker. An export picks a destination, checks that a main session can be reached,
 * and persists the job before sending the request. It then polls in the background, while the busy
 * and starting flags block a second export from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenriRio.LocalBridge;
namespace RenriRio.QuickDrop;
public sealed partial class BoxWindow : Window
{
 protected override async void OnKeyDown(KeyEventArgs e)
 {
  if(e.Key==Key.Escape){e.Handled=true;if(busy){await CancelAsync();}else if(job is null){ShowHome();}else{ShowJob();}}
  // Modifiers must equal Control exactly, so Ctrl+Shift+Enter does not trigger a restore.
  if(e.Key==Key.Enter&&Keyboard.Modifiers==ModifierKeys.Control){e.Handled=true;await RestoreMainAsync();}
 }
 protected override async void OnSourceInitialized(EventArgs e)
 {
  base.OnSourceInitialized(e);
  ShowHome();
  UpdateLayout();
  if(hasAnchor)FitAtAnchor();
  // A background launch stays hidden unless a reveal was already requested.
  if(background&&!revealRequested)Hide();
  Opacity=1;
  ShowActivated=true;
  // TrySetResult does not throw if readiness was already signalled.
  ready.TrySetResult();
  if(saved.ActiveJob is{} id)
  {
   job=await Task.Run(()=>BridgePaths.Read<JobRecord>(BridgePaths.JobPath(id)));
   if(job is not null)
   {
    ShowJob();
    // Only an export that is still Processing and has a known main pipe is polled again; any other
    // job goes to the worker attachment.
    if(job.Command=="quickdrop-export"&&job.Status=="Processing"&&saved.Context?.MainPipe is{} pipe)await PollBrokerJobAsync(pipe,id);else await AttachWorkerAsync();
   }
  }
 }
 async Task ChooseDestinationAndProcessAsync(bool fullPackage)
 {
  // The starting flag blocks a second run while the dialogs are awaited. Sources are deduplicated
  // case-insensitively, so "A.dwg" and "a.dwg" count once. Quantity survey mode is ignored for a
  // full package.
  if(busy||starting||drawingSources.Count==0)return;starting=true;Guid? ownedJobId=null;var quantitySurvey=!fullPackage&&quantitySurveyMode;var ownedArabic=Arabic;var sources=drawingSources.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();var handoff=Stopwatch.StartNew();
  try
  {
   var packageJob=RenriRio.LocalBridge.QuickDropRequest.IsSingleWorkbook(sources);RenriRio.LocalBridge.QuickDropCommandTrace.Write("destination-requested",0,packageJob?"workbook":"folder");
   string? destination;
   if(packageJob){var dialog=new Microsoft.Win32.SaveFileDialog{Filter="Excel workbook|*.xlsx",DefaultExt=".xlsx",AddExtension=true,FileName=System.IO.Path.GetFileNameWithoutExtension(sources[0])+(quantitySurvey?" - Quantity Survey.xlsx":" - MEP Breakdown.xlsx"),InitialDirectory=Directory.Exists(saved.LastOutput)?saved.LastOutput:null,OverwritePrompt=false,Title=L("Save Quantity Survey / Breakdown","حفظ الحصر / تحليل الأسعار")};destination=dialog.ShowDialog(this)==true?dialog.FileName:null;}
   else destination=ChooseFolder(L("Choose export destination","اختر مكان التصدير"),saved.LastOutput);
   if(destination is null){RenriRio.LocalBridge.QuickDropCommandTrace.Write("destination-cancelled",0,"");ShowHome();return;}var request=new RenriRio.LocalBridge.QuickDropRequest(Guid.NewGuid(),sources,destination,quantitySurvey,ownedArabic);request.Validate();
   var reachable=await Task.Run(()=>RenriRio.LocalBridge.MainSessionDiscovery.Find(saved.Context?.MainPipe));if(reachable is null)throw new IOException(L("Open the authorized main application before processing.","افتح البرنامج بجلسة معتمدة قبل المعالجة."));
   // Busy is set only after a main session is found. OutputParent is the workbook's folder, or the
   // chosen folder itself.
   busy=true;ownedJobId=request.Id;job=new JobRecord{Id=request.Id,Source=sources[0],Sources=sources.ToList(),Command="quickdrop-export",Action=quantitySurvey?"quantity-survey":"breakdown",Status="Processing",Stage=L("Preparing","جارٍ التجهيز"),OutputParent=packageJob?System.IO.Path.GetDirectoryName(destination):destination};ShowJob();
   // The active job is persisted before sending, so a restart can resume it through
   // OnSourceInitialized.
   saved=saved with{ActiveJob=job.Id,LastOutput=job.OutputParent,Context=(saved.Context??new BridgeMessage("reveal")) with{MainPipe=reachable.Pipe}};Persist();await pendingPersist;
   // Any exception marks only the job this call created. IO, cancellation and timeout errors mark
   // it Interrupted; anything else marks it Failed.
   var reply=await SendExportMessageAsync(reachable.Pipe,new BridgeMessage("quickdrop-export",JsonSerializer.Serialize(request),0,0,false,null,null,null,ActivationReason.OpenMain),10000);if(!reply.Ok)throw new InvalidOperationException(reply.Detail??L("Processing was not authorized.","لم يتم اعتماد المعالجة."));RenriRio.LocalBridge.QuickDropCommandTrace.Write("processing-acknowledged",0,handoff.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
   // Polling is not awaited, so starting is cleared right after the acknowledgement.
   _=PollBrokerJobAsync(reachable.Pipe,request.Id);
  }
  catch(Exception ex){if(ownedJobId is Guid owner&&job is not null&&job.Id==owner){busy=false;job.Status=ex is IOException or OperationCanceledException or TimeoutException?"Interrupted":"Failed";job.Detail=ex.Message;}if(!busy)ShowError(ex.Message);else System.Windows.MessageBox.Show(this,ex.Message,"MEP RalviNo");}
  finally{starting=false;}
 }
}

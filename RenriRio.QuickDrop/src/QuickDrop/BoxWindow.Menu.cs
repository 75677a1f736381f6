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
 void ShowMenu(object s,RoutedEventArgs e)
 {
  var menu=new ContextMenu();
  var icons=new[]{"\uE8AB","\uE8A7",RenriRio.LocalBridge.LocalBridgeText.FolderExportIcon,RenriRio.LocalBridge.LocalBridgeText.FileExportIcon,RenriRio.LocalBridge.LocalBridgeText.FolderOpenIcon,"\uE77B"};
  // Each item takes the icon at its own insertion index, so the order of Add calls must match the
  // icons array.
  void Add(string label,Func<Task> action){var index=menu.Items.Count;var item=new MenuItem{Header=label,Style=(Style)menu.FindResource("QuickMenuItem"),Icon=new TextBlock{Text=icons[index],FontFamily=new("Segoe MDL2 Assets"),FontSize=15}};item.Click+=async(_,_)=>{RenriRio.LocalBridge.QuickDropCommandTrace.Write("menu-selected",0,index.ToString(System.Globalization.CultureInfo.InvariantCulture));try{await action();}catch(Exception ex){RenriRio.LocalBridge.QuickDropCommandTrace.Write("menu-error",0,ex.GetType().Name);ShowError(ex.Message);}};menu.Items.Add(item);}
  Add(quantitySurveyMode?L("Switch to MEP Breakdown","تحويل إلى تحليل أسعار"):L("Switch to Quantity Survey","تحويل إلى حصر"),async()=>{quantitySurveyMode=!quantitySurveyMode;AppearancePreferences.SaveExportMode(quantitySurveyMode);if(job is null)ShowHome();else ShowJob();await Task.CompletedTask;});
  Add(L("Open Main Application","فتح البرنامج الرئيسي"),()=>RestoreMainAsync());
  Add(L("Process Folder","معالجة فولدر"),async()=>
  {
   // Folder choice is refused while a start, transition or main-window restore is pending, which
   // is stricter than the file branch below.
   if(busy||starting||transitionPending||restoringMain)return;
   var folder=ChooseFolder(L("Select source folder","اختر فولدر المصدر"),"");
   if(folder is null)return;
   source=System.IO.Path.GetFullPath(folder);
   drawingSources=new List<string>(1){source};
   // Holding Shift when the picker closes shows the action choice instead of going straight to the
   // destination dialog.
   if(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)){ShowActionSelection();return;}
   await ChooseDestinationAndProcessAsync(false);
  });
  Add(L("Process Files","معالجة ملفات"),async()=>
  {
   if(busy||starting)return;
   var dialog=new Microsoft.Win32.OpenFileDialog{Filter="BOQs and project archives|*.xlsx;*.xls;*.xlsm;*.xlsb;*.zip;*.rar;*.7z",Multiselect=true};
   if(dialog.ShowDialog(this)!=true)return;
   drawingSources=dialog.FileNames.ToList();
   source=drawingSources[0];
   if(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)){ShowActionSelection();return;}
   await ChooseDestinationAndProcessAsync(false);
  });
  Add(L("Export Folder","مجلد التصدير"),ShowExportFolderAsync);
  Add(L("Manage account","إدارة الحساب"),()=>RestoreMainAsync(false,ActivationReason.OpenProducts,null));
  menu.PlacementTarget=(UIElement)s;
  menu.IsOpen=true;
 }
}

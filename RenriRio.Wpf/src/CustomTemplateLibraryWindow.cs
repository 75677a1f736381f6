/*
 * Shows a modal library of saved company breakdown templates and lets the user choose, import,
 * replace, rename, re-analyze, review or delete them through the shared MainViewModel. Each button
 * handler reads the list's current item and runs its view-model call inside RunAsync, which
 * disables the window and turns the expected exception types into a warning. After a change,
 * ReloadAsync refreshes the view model's collection and reselects the affected template by id.
 * That selection change then fires UpdateSelection, which keeps the name box, status line and
 * booster button in step with it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.ViewModels;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf;

public sealed class CustomTemplateLibraryWindow : Window
{
    /// <summary>
    /// Built once per window from the default storage root, so LocalMode is read from it at click
    /// time, not just when the window opens.
    /// </summary>
    private readonly ProjectPrivacyPolicy privacy = ProjectPrivacyPolicy.ForRoot(AppStorageOptions.CreateDefault().RootFolder);
    private readonly MainViewModel vm;
    private readonly ListBox list = new();
    private readonly TextBox name = new();
    private readonly TextBlock status = new();
    private readonly Button boosterButton;
    /// <summary>
    /// Right-to-left flow direction picks the Arabic texts used below.
    /// </summary>
    private bool ArabicPrivacy => FlowDirection == FlowDirection.RightToLeft;
    private string LocalAssistance => ArabicPrivacy
        ? "قد يحتاج قالب الشركة إلى معالجة إضافية لفهم هيكله. يمكنك المتابعة باستخدام المعالجة المحلية أو إيقاف وضع المعالجة المحلية لاستخدام المحرك الإضافي الاختياري لقوالب الشركات."
        : "This company template may require additional recognition assistance. You can continue with local processing or enable the optional Company Template Booster by turning off Local Mode.";
    public CustomBreakdownTemplateDefinition? SelectedTemplate { get; private set; }
    public CustomTemplateLibraryWindow(MainViewModel vm, Window owner)
    {
        // The commercial feature check runs first, before any property or content is set.
        vm.RequireCommercialFeature(CommercialFeature.CompanyTemplate); this.vm = vm; Owner = owner; FlowDirection = LocalizationService.CurrentDirection; Title = Ui("My Templates"); Width = 840; Height=700; MinWidth=700; MinHeight=650; WindowStartupLocation=WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        Background = Brushes.Transparent;
        // WPF only allows AllowsTransparency when WindowStyle is None. Together with the
        // transparent background, the rounded root Border, its 24-pixel margin and its drop shadow
        // form the visible frame.
        AllowsTransparency = true; ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI"); UseLayoutRounding = true;
        // Looks for the header as the first child of the root Border's Grid, matching the order in
        // which the header row is added below.
        Loaded += (_, _) => { if (Content is Border { Child: Grid grid } && grid.Children.Count > 0 && grid.Children[0] is FrameworkElement header) ImportBoqsDialogPresentation.AttachSurface(this, header, Width, Height); };
        var root = new Border { Margin=new Thickness(24), CornerRadius=new CornerRadius(12), Background=Brushes.White, BorderBrush=new SolidColorBrush(Color.FromRgb(190,211,235)), BorderThickness=new Thickness(1), Padding=new Thickness(24), Effect=new System.Windows.Media.Effects.DropShadowEffect{Color=Color.FromRgb(25,59,101),BlurRadius=32,ShadowDepth=8,Opacity=.22}};
        var main = new Grid();
        main.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        main.RowDefinitions.Add(new RowDefinition());
        main.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        root.Child = main;
        var header = new Grid { Margin=new Thickness(0,0,0,18) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        var titles = new StackPanel();
        titles.Children.Add(Text("My Templates",22,FontWeights.SemiBold,"#09255F"));
        titles.Children.Add(Text("Validated company pricing structures, ready for reuse.",12,FontWeights.Normal,"#627EA7"));
        header.Children.Add(titles);
        var drag = Button("×",false); drag.Width=36; drag.FontSize=20; drag.Click += (_,_)=>Close(); Grid.SetColumn(drag,1); header.Children.Add(drag); main.Children.Add(header);
        var grid = new Grid();
        // The list gets 1.45 shares of the width and the action panel gets 1. At the starting 840
        // width, 742 pixels remain after margins, padding and border, giving about 439 to the list
        // and 303 to the panel.
        grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1.45,GridUnitType.Star)});
        grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        Grid.SetRow(grid,1); main.Children.Add(grid);
        // Items are shown by their Name property. Every selection change, including those caused
        // by ReloadAsync, runs UpdateSelection.
        list.BorderBrush=new SolidColorBrush(Color.FromRgb(218,230,244)); list.BorderThickness=new Thickness(1); list.Background=new SolidColorBrush(Color.FromRgb(250,253,255)); list.Padding=new Thickness(5); list.DisplayMemberPath="Name"; list.SelectionChanged += (_,_)=>UpdateSelection(); grid.Children.Add(list);
        var panel = new StackPanel{Margin=new Thickness(20,2,0,0)}; Grid.SetColumn(panel,1); grid.Children.Add(panel);
        panel.Children.Add(Text("TEMPLATE NAME",10,FontWeights.SemiBold,"#58749C"));
        name.Height=36; name.Padding=new Thickness(9,5,9,5); name.Margin=new Thickness(0,6,0,14); name.BorderBrush=new SolidColorBrush(Color.FromRgb(198,216,237)); name.BorderThickness=new Thickness(1); panel.Children.Add(name);
        // Only a template whose mapping is ready can be used. The chosen flag stays false if
        // RunAsync caught an error, and the IsVisible check skips the result when the window has
        // already closed. Setting DialogResult closes the window and hands SelectedTemplate back
        // to the caller of ShowDialog.
        var use = Button("Use Template",true); use.Click += async (_,_)=>{ if(Current() is not { Mapping.IsReady: true } t)return; var chosen=false; await RunAsync(async()=>{ await vm.SelectCustomBreakdownTemplateAsync(t); chosen=true; }); if(!chosen||!IsVisible)return; SelectedTemplate=t; DialogResult=true;}; panel.Children.Add(use);
        var advanced = Button("Advanced Setup",false);
        // The advanced window is modal, and the list is reloaded with the same id whatever that
        // window returns. This way edits made inside it show up here.
        advanced.Click += async (_,_)=>{ if(Current() is not {} t)return; await RunAsync(async()=>{ var loaded=await vm.LoadCustomBreakdownTemplateSetupAsync(t.Id); new CompanyTemplateAdvancedWindow(vm, loaded.Template, loaded.Source, this).ShowDialog(); await ReloadAsync(t.Id); }); };
        panel.Children.Add(advanced);
        var review = Button("Review structure / Preview",false);
        review.Click += async (_,_)=>await RunAsync(async()=>{ if(Current() is not {} t)return; var loaded=await vm.LoadCustomBreakdownTemplateSetupAsync(t.Id); new CompanyTemplateReviewWindow(vm, loaded.Template, loaded.Source, this).ShowDialog(); await ReloadAsync(t.Id);});
        panel.Children.Add(review);
        var reanalyze = Button("Re-analyze",false);
        // Passing false re-analyzes without the booster path, which is the one used by the booster
        // button.
        reanalyze.Click += async (_,_)=>await RunAsync(async()=>{ if(Current() is not {} t)return; await vm.ReanalyzeCustomTemplateAsync(t.Id,false); await ReloadAsync(t.Id); });
        panel.Children.Add(reanalyze);
        boosterButton = Button("Company Template Booster",false); boosterButton.Content = ArabicPrivacy ? "مساعدة المحرك الإضافي للقالب" : "Use Company Template Booster";
        boosterButton.Visibility=Visibility.Collapsed;
        // The button is shown only for templates whose mapping is not ready. Local mode is checked
        // again at click time, and in that case the handler only explains the local-processing
        // choice instead of sending anything.
        boosterButton.Click += async (_,_)=>{
            if(Current() is not {} template) return;
            if(privacy.LocalMode){ status.Text=LocalAssistance; return;}
            var message=ArabicPrivacy ? "إرسال مسميات أعمدة عامة فقط إلى Luna للمساعدة في فهم هذا القالب؟" : "Send standard column labels to Luna for help recognizing this template?";
            // A declined confirmation returns before anything is sent or re-analyzed.
            if(!ModernDialogWindow.ShowConfirmation(this, message, boosterButton.Content.ToString()!, ArabicPrivacy ? AppLanguage.Arabic : AppLanguage.English, false, null)) return;
            await RunAsync(async()=>{ await vm.ReanalyzeCustomTemplateAsync(template.Id,true); await ReloadAsync(template.Id);});
        };
        panel.Children.Add(boosterButton);
        var rename = Button("Rename",false);
        // An empty or whitespace-only name is ignored silently, leaving the current name
        // unchanged.
        rename.Click += async (_,_)=>await RunAsync(async()=>{ if(Current() is not {} t||string.IsNullOrWhiteSpace(name.Text))return; await vm.RenameCustomBreakdownTemplateAsync(t.Id,name.Text); await ReloadAsync(t.Id);});
        panel.Children.Add(rename);
        // After the file is replaced and the list reloaded, the status shows ready when the check
        // passed or the review dialog was saved. Otherwise it asks for a sample structure.
        var replace = Button("Replace & Recheck",false); replace.Click += async (_,_)=>{ if(Current() is not {} old)return; var path=Pick(); if(path is null)return; await RunAsync(async()=>{ var check= await vm.ReplaceCustomBreakdownTemplateAsync(old.Id,path); await ReloadAsync(old.Id); status.Text=check.Ready | await OpenSetupAsync(old.Id) ? Ui("Template Ready")+" ✓" : Ui("Select a sample structure to continue."); }); };
        panel.Children.Add(replace);
        // The confirmation text and title switch to Arabic in right-to-left mode. After deletion,
        // ReloadAsync(null) falls back to selecting the first remaining template, or none if the
        // list is empty.
        var delete = Button("Delete",false); delete.Foreground=new SolidColorBrush(Color.FromRgb(160,47,55)); delete.Click += async (_,_)=>{ if(Current() is not {} t || !ModernDialogWindow.ShowConfirmation(this,(FlowDirection==FlowDirection.RightToLeft ? $"حذف {t.Name} من قوالبي؟" : $"Delete {t.Name} from My Templates?"), FlowDirection==FlowDirection.RightToLeft ? "حذف القالب" : "Delete template", FlowDirection==FlowDirection.RightToLeft ? AppLanguage.Arabic : AppLanguage.English, true, null)) return; await RunAsync(async()=>{ await vm.DeleteCustomBreakdownTemplateAsync(t.Id); await ReloadAsync(null);});};
        panel.Children.Add(delete);
        status.Text=Ui("Select a template to preview or manage."); status.FontSize=11; status.Foreground=(Brush)new BrushConverter().ConvertFromString("#607A9F"); status.TextWrapping=TextWrapping.Wrap; status.Margin=new Thickness(0,12,0,0); panel.Children.Add(status);
        var footer = new Grid { Margin=new Thickness(0,18,0,0) }; footer.ColumnDefinitions.Add(new ColumnDefinition()); footer.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        // Because of the short-circuit, the review dialog opens only when the imported template is
        // not ready. The status ends up in one of three states: ready, the local-mode explanation,
        // or a prompt to finish the mapping.
        var import = Button("Import New Template",false); import.HorizontalAlignment=HorizontalAlignment.Left; import.Click += async (_,_)=>{ var path=Pick(); if(path is null)return; await RunAsync(async()=>{ var imported=await vm.ImportCustomBreakdownTemplateAsync(path); await ReloadAsync(imported.Template.Id); status.Text=imported.Ready|| await OpenSetupAsync(imported.Template.Id) ? Ui("Structure detected · Ready") : privacy.LocalMode ? LocalAssistance : Ui("Complete the mapping, then save."); }); };
        footer.Children.Add(import);
        var close = Button("Close",false); close.Width=92; close.Click += (_,_)=>Close(); Grid.SetColumn(close,1); footer.Children.Add(close);
        Grid.SetRow(footer,2); main.Children.Add(footer);
        Content = root;
        // The initial load selects the view model's current template. If there is none, or it is
        // not in the list, the first template is selected.
        Loaded += async (_,_)=>await ReloadAsync(vm.SelectedCustomBreakdownTemplate?.Id);
    }

    /// <summary>
    /// Returns true only when the review dialog closes with a true result, and reloads the list
    /// only in that case.
    /// </summary>
    private async Task<bool> OpenSetupAsync(Guid id)
    {
        var loaded = await vm.LoadCustomBreakdownTemplateSetupAsync(id);
        var dialog = new CompanyTemplateReviewWindow(vm, loaded.Template, loaded.Source, this);
        var saved = dialog.ShowDialog() == true;
        if (saved) await ReloadAsync(id);
        return saved;
    }
    private CustomBreakdownTemplateDefinition? Current()=>list.SelectedItem as CustomBreakdownTemplateDefinition;
    private void UpdateSelection()
    {
        var t = Current();
        // For example, a template whose mapping is not ready shows the booster button when local
        // mode is off. It hides the button when local mode is on or when nothing is selected.
        boosterButton.Visibility = t?.Mapping is { IsReady: false } && !privacy.LocalMode ? Visibility.Visible : Visibility.Collapsed;
        name.Text=t?.Name ?? string.Empty;
        status.Text = t is null ? Ui("Select a template to preview or manage.") : t.Mapping.IsReady ? Ui("Template Ready")+$" ✓ · {t.Revision}" : privacy.LocalMode ? LocalAssistance : Ui("Structure needs sample");
    }
    /// <summary>
    /// Setting ItemsSource to null first forces the ListBox to rebind even when the view model
    /// hands back the same collection instance. A null id matches nothing, so the first item is
    /// chosen. An empty collection leaves the selection null.
    /// </summary>
    private async Task ReloadAsync(Guid? selected) { await vm.RefreshCustomBreakdownTemplatesAsync(); list.ItemsSource=null; list.ItemsSource=vm.CustomBreakdownTemplates; list.SelectedItem=vm.CustomBreakdownTemplates.FirstOrDefault(item=>selected is Guid id && item.Id==id) ?? vm.CustomBreakdownTemplates.FirstOrDefault(); }
    /// <summary>
    /// The window stays disabled for the whole action and is re-enabled in finally, even after an
    /// error. Only the listed exception types are shown as a warning. Any other exception
    /// propagates out of the calling handler.
    /// </summary>
    private async Task RunAsync(Func<Task> action) { IsEnabled=false; try{ status.Text=Ui("Checking Template…"); await action();} catch(Exception ex) when(ex is System.IO.IOException or System.IO.InvalidDataException or InvalidOperationException or ArgumentException or KeyNotFoundException){status.Text=ex.Message; ModernDialogWindow.ShowMessage(this,ex.Message,Ui("Template setup needed"),MepDialogTone.Warning,AppLanguage.English);} finally{IsEnabled=true;} }
    private string Ui(string text) => LocalizationService.Ui(text);
    /// <summary>
    /// Returns null when the user cancels. Only one existing Excel workbook or template file can be
    /// chosen.
    /// </summary>
    private string? Pick(){var d=new Microsoft.Win32.OpenFileDialog{Title=Ui("Import Company Template"),Filter="Excel templates (*.xlsx;*.xlsm;*.xltx;*.xltm)|*.xlsx;*.xlsm;*.xltx;*.xltm",Multiselect=false,CheckFileExists=true}; return d.ShowDialog()==true?d.FileName:null;}
    /// <summary>
    /// The color string is converted through BrushConverter, so it must be a valid brush text such
    /// as a hex color.
    /// </summary>
    private TextBlock Text(string value,double size,FontWeight weight,string color)=>new(){Text=Ui(value),FontSize=size,FontWeight=weight,Foreground=(Brush)new BrushConverter().ConvertFromString(color)!,Margin=new Thickness(0,0,0,3)};
    /// <summary>
    /// Labels are localized here, and the style comes from the application resources: the primary
    /// style for the Use Template button, the normal one for the rest.
    /// </summary>
    private Button Button(string label,bool primary) { var button=new Button{Content=Ui(label),Height=36,Margin=new Thickness(0,0,0,8),Padding=new Thickness(12,3,12,3),Cursor=System.Windows.Input.Cursors.Hand,HorizontalContentAlignment=HorizontalAlignment.Center}; button.Style=(Style)Application.Current.Resources[primary?"CompanyPrimaryButton":"CompanyButton"]; return button; }
}

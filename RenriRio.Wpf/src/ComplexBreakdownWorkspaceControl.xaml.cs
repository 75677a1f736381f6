/*
 * Builds the family-grouped worksheet view of the bill-of-quantities grid and draws its group
 * headers. ConfigureFamilyGrid hides the grid's existing columns and adds two grouping levels: an
 * outer system level and an inner family level. It then shows four leading columns and hands off
 * to the cost-column, row-action and worksheet setup. BuildFamilyHeader produces each group
 * header. It finds the family model through the group's first item and wires the editable title
 * and shared description back to that model. The remaining members reset column visibility,
 * relabel headers, and queue worksheet rebuilds or filter passes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.Controls;

namespace RenriRio.Wpf;

public sealed partial class ComplexBreakdownWorkspaceControl : UserControl
{


    /// <summary>
    /// Every existing column is collapsed first, so only the columns made visible below appear. The
    /// order of GroupStyle entries matters: the first styles the outer system grouping and the
    /// second the inner family grouping. Each header binds its width to the grid's ActualWidth
    /// through FamilyWidthConverter, so headers resize with the grid.
    /// </summary>
    void ConfigureFamilyGrid() {
        foreach(var column in _boq.Columns) column.Visibility = Visibility.Collapsed;
        _boq.FrozenColumnCount=0;_boq.RowHeight=double.NaN;_boq.MinRowHeight=32;_boq.FontSize=11.5;
        _boq.HeadersVisibility = DataGridHeadersVisibility.Column;_boq.ColumnHeaderHeight=49;
        _boq.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;_boq.Background=Brushes.White;
        _boq.GroupStyle.Clear();
        foreach(var family in new[]{false,true}) {
            var factory = new FrameworkElementFactory(typeof(ComplexFamilyHeader));
            factory.SetBinding(ComplexFamilyHeader.OwnerProperty,new Binding{Source=this});
            factory.SetValue(ComplexFamilyHeader.IsFamilyProperty,family);
            factory.SetBinding(WidthProperty,new Binding("ActualWidth"){Source=_boq,Converter=new FamilyWidthConverter()});
            _boq.GroupStyle.Add(new GroupStyle{ContainerStyle=TenderWorkspaceUi.Style(family?"ComplexFamilyGroup":"WorksheetSystemGroup"),HeaderTemplate=new DataTemplate{VisualTree=factory}});
        }
        var number=CreateOrderColumn();
        var title=new RenriRio.Wpf.Controls.SourceNotedTextColumn{Header=L("Item / Size","البند / المقاس"),Binding=new Binding(nameof(BoqItem.TenderVariant)){Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.Explicit},Width=new DataGridLength(1,DataGridLengthUnitType.Star),MinWidth=170,IsReadOnly=false,CanUserSort=false};
        _boq.Columns.Add(number);_boq.Columns.Add(title);
        // First throws unless the grid already has text columns bound to Quantity and Unit, so
        // those columns must exist before this method runs.
        var quantity=_boq.Columns.OfType<DataGridTextColumn>().First(column =>
            (column.Binding as Binding)?.Path?.Path==nameof(BoqItem.Quantity));
        var unit=_boq.Columns.OfType<DataGridTextColumn>().First(column =>
            (column.Binding as Binding)?.Path?.Path==nameof(BoqItem.Unit));
        quantity.Visibility=Visibility.Visible;quantity.Width=57;quantity.MinWidth=54;
        unit.Visibility=Visibility.Visible;unit.Width=52;unit.MinWidth=46;unit.IsReadOnly=false;
        unit.Binding=new Binding(nameof(BoqItem.Unit)){Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.Explicit};
        // A committed unit edit is applied only for BoqItem rows whose QsViewportKind is 0. The
        // trimmed text is queued at Background priority, so ApplyUnitInputAsync runs after the
        // grid finishes its own commit. Unwrap turns the nested task into one that completes when
        // the apply finishes, and that task is kept in pendingUnitEdit.
        _boq.CellEditEnding+=(_,event_)=>{
            if(event_.EditAction!=DataGridEditAction.Commit||event_.Column!=unit||
               event_.Row.Item is not BoqItem item||item.QsViewportKind!=0 ||
               event_.EditingElement is not TextBox box)return;var typed=box.Text.Trim();
            pendingUnitEdit=Dispatcher.InvokeAsync(()=>ApplyUnitInputAsync(item,typed),System.Windows.Threading.DispatcherPriority.Background).Task.Unwrap();
        };
        // DisplayIndex fixes the visual order as number, title, quantity, unit, whatever order the
        // columns were added in.
        number.DisplayIndex=0;title.DisplayIndex=1;quantity.DisplayIndex=2;unit.DisplayIndex=3;
        foreach(var column in new DataGridColumn[]{number,title,quantity,unit}) {
            column.HeaderStyle=TenderWorkspaceUi.Style("WorksheetColumnHeader");column.CellStyle=TenderWorkspaceUi.Style("WorksheetCell");
                if(column is DataGridTextColumn text){
                var element=new Style(typeof(TextBlock));
                element.Setters.Add(new Setter(MarginProperty,new Thickness(5,0,3,0)));
                element.Setters.Add(new Setter(VerticalAlignmentProperty,VerticalAlignment.Center));
                element.Setters.Add(new Setter(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis));
                // Unlike the other columns, the title wraps, with vertical padding, and its editor
                // also wraps, so long item text grows the row instead of being cut off.
                if(column==title){
                    element.Setters.Add(new Setter(TextBlock.TextTrimmingProperty,TextTrimming.None));
                    element.Setters.Add(new Setter(TextBlock.TextWrappingProperty,TextWrapping.Wrap));
                    element.Setters.Add(new Setter(MarginProperty,new Thickness(5,7,3,7)));
                    var titleEditor=new Style(typeof(TextBox),TenderWorkspaceUi.Style("ComplexCellEditor"));
                    titleEditor.Setters.Add(new Setter(TextBox.TextWrappingProperty,TextWrapping.Wrap));
                    text.EditingElementStyle=titleEditor;
                }
                // Quantity and unit are forced left-to-right, so numbers and unit symbols keep
                // their order in the Arabic layout. The editor style is based on any style already
                // set, or on ComplexCellEditor, so earlier setters are kept.
                if(column==unit||column==quantity){
                    element.Setters.Add(new Setter(FlowDirectionProperty,FlowDirection.LeftToRight));
                    element.Setters.Add(new Setter(TextBlock.TextAlignmentProperty,column==unit ? TextAlignment.Center : TextAlignment.Right));
                    var editor=new Style(typeof(TextBox),text.EditingElementStyle ?? TenderWorkspaceUi.Style("ComplexCellEditor"));
                    editor.Setters.Add(new Setter(FlowDirectionProperty,FlowDirection.LeftToRight));
                    text.EditingElementStyle=editor;
                }
                text.ElementStyle=element;
            }
        }
        AddCostColumns();AddWorksheetRowActions();
        _boq.RowStyle=TenderWorkspaceUi.Style("WorksheetRow");
        InitializeQsWorksheet();
    }
    /// <summary>
    /// Headers are matched by binding path, not by column instance, so any text column bound to
    /// these properties is relabelled in the current language.
    /// </summary>
    void LocalizeFamilyGrid(){foreach(var column in _boq.Columns.OfType<DataGridTextColumn>()){var b=column.Binding as Binding;if(b is null)continue;switch(b.Path.Path){case nameof(BoqItem.TenderSequence):column.Header="#";break;case nameof(BoqItem.TenderVariant):column.Header=L("Item / Size","البند / المقاس");break;case nameof(BoqItem.Quantity):column.Header=L("Qty","الكمية");break;case nameof(BoqItem.Unit):column.Header=L("Unit","الوحدة");break;}}}

    /// <summary>
    /// A column stays visible only if it is the same instance as an Item1 in _worksheetColumns.
    /// Headers are then relabelled and the bands updated to match the new layout.
    /// </summary>
    public void ResetFamilyColumns() {foreach(var column in _boq.Columns)column.Visibility=_worksheetColumns.Any(entry=>ReferenceEquals(entry.Item1,column))?Visibility.Visible:Visibility.Collapsed;LocalizeFamilyGrid();UpdateBands();}

    public void RefreshFamilies()
    {
        QueueQsRebuild();
    }
    /// <summary>
    /// The model is found by the system and family key of the group's first item. A group with no
    /// items or no matching model falls back to its bold name. A system-level group with a model
    /// gets only a thin transparent spacer; the full header is drawn only at family level.
    /// </summary>
    internal UIElement BuildFamilyHeader(CollectionViewGroup group, bool family)
    {
        var item = FirstItem(group);
        var model = item is null ? null : _families.FirstOrDefault(entry=>entry.System==item.EngineeringSystemGroup&&entry.Key==item.TenderFamilyGroupKey);
        if(model is null){var name=EngineeringWorkspaceUi.Text(group.Name?.ToString()??"",11,true,"#082B58");name.FontWeight=FontWeights.Bold;return name;}
        if(!family)return new Border{Height=2,Background=Brushes.Transparent};
        var panel=new StackPanel{Margin=new Thickness(1,1,2,3)};
        var title=new DockPanel();
        var mark=EngineeringWorkspaceUi.Text(model.Number,11,true,"#FFFFFF");
        var markBorder=new Border{Child=mark,Background=new LinearGradientBrush(Color.FromRgb(8,51,149),Color.FromRgb(0,111,255),45),CornerRadius=new CornerRadius(5),Padding=new Thickness(8,4,8,4),Margin=new Thickness(5,3,10,3),Effect=new System.Windows.Media.Effects.DropShadowEffect{Color=Color.FromRgb(0,80,190),BlurRadius=6,ShadowDepth=2,Opacity=.22}};
        title.Children.Add(markBorder);
        // Title and description edits go through WireFamilyEdit with separate keys, using the
        // model's current values as the starting values.
        var titleText=TenderWorkspaceUi.Input(model.Title,L("Family title","هيدر العائلة"));
        titleText.FontWeight=FontWeights.Bold;titleText.FontSize=13;titleText.MinHeight=27;titleText.Padding=new Thickness(4,3,4,3);titleText.BorderBrush=Brushes.Transparent;titleText.Background=Brushes.Transparent;titleText.TextWrapping=TextWrapping.Wrap;
        WireFamilyEdit(titleText,model,"WorkingFamilyTitle",model.Title);
        title.Children.Add(titleText);panel.Children.Add(title);
        var scopeText=TenderWorkspaceUi.Input(model.Description,L("Shared description","التوصيف المشترك"));
        // An empty shared description gets a hint tooltip and a tinted background. Otherwise the
        // tooltip shows the full description, because the box does not scroll.
        scopeText.TextWrapping=TextWrapping.Wrap;scopeText.AcceptsReturn=false;scopeText.MinHeight=29;scopeText.VerticalScrollBarVisibility=ScrollBarVisibility.Disabled;scopeText.FontSize=11.5;scopeText.Padding=new Thickness(5,3,4,3);scopeText.BorderBrush=Brushes.Transparent;scopeText.ToolTip=model.Description.Length==0?L("Edit shared scope; original descriptions remain in Sources","حرر التوصيف المشترك؛ تظل الأوصاف الأصلية في المصادر"):model.Description;
        if(model.Description.Length==0)scopeText.Background=EngineeringWorkspaceUi.Brush("#FFFDF5");
        WireFamilyEdit(scopeText,model,"WorkingFamilyScope",model.Description);
        panel.Children.Add(scopeText);
        return new Border{Child=panel,BorderBrush=EngineeringWorkspaceUi.Brush("#C6DAF7"),BorderThickness=new Thickness(2,0,0,1),Background=new LinearGradientBrush(Color.FromRgb(238,245,255),Colors.White,90),Margin=new Thickness(0,8,0,1)};
    }
    /// <summary>
    /// Searches depth-first through nested groups and returns the first BoqItem found, or null when
    /// no group holds one.
    /// </summary>
    static BoqItem? FirstItem(CollectionViewGroup group){foreach(var row in group.Items){if(row is BoqItem item)return item;if(row is CollectionViewGroup child){var found=FirstItem(child);if(found!=null)return found;}}return null;}
    /// <summary>
    /// Expanding clears every collapsed key, while collapsing marks every family key in qsFamilies.
    /// Either way the change only takes effect through the queued filter pass.
    /// </summary>
    void SetFamiliesExpanded(bool expanded){qsCollapsed.Clear();if(!expanded)foreach(var key in qsFamilies.Keys)qsCollapsed.Add(key);QueueQsFilter();}
    /// <summary>
    /// Walks the visual tree lazily, depth-first with each parent before its children. It yields
    /// every descendant of type T and never yields the root itself.
    /// </summary>
    internal static IEnumerable<T> Descendants<T>(DependencyObject root) where T:DependencyObject{for(var index=0;index<VisualTreeHelper.GetChildrenCount(root);index++){var child=VisualTreeHelper.GetChild(root,index);if(child is T typed)yield return typed;foreach(var nested in Descendants<T>(child))yield return nested;}}

}

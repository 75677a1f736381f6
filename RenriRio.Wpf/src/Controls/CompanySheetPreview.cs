/*
 * Draws a read-only preview of one workbook sheet on a fixed grid: a 52 px header column, a 30 px
 * header row and 106 by 27 px cells. The outer Grid holds a ScrollViewer around a custom surface.
 * Only the cells inside the current viewport, plus a small margin, are drawn, so every scroll or
 * zoom change asks the surface to redraw. Selection uses an anchor cell and an active cell: a
 * click or an arrow key moves the active cell, Shift keeps the anchor, and the selection spans
 * both. Show loads a sheet, and SelectionChanged reports every new selection.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Workbooks;

namespace RenriRio.Wpf.Controls;

public sealed class CompanySheetPreview : Grid
{
    private readonly ScrollViewer scroll=new(){HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    private readonly SheetSurface surface;
    /// <summary>
    /// Zoom scales the surface through a LayoutTransform. The surface divides scroll offsets by it
    /// to get back to unscaled grid coordinates.
    /// </summary>
    private double zoom=1;
    public CompanyRange? Selection=>surface.Selection;
    public event Action? SelectionChanged;
    public CompanySheetPreview()
    {
        surface=new(this);
        scroll.Content=surface;
        Children.Add(scroll);
        // OnRender paints only the visible window, so any scroll has to trigger a redraw.
        scroll.ScrollChanged+=(_,_)=>surface.InvalidateVisual();
    }
    public void Show(WorkbookSheetData sheet,CompanyRange? highlight=null)
    {
        surface.SetSheet(sheet,highlight);
        // Scrolls so that the highlight's first row sits about three rows below the top. For
        // example, FirstRow 10 at zoom 1 gives an offset of (10-3)*27 = 189. With no highlight the
        // offset clamps to 0.
        scroll.ScrollToVerticalOffset(Math.Max(0,((highlight?.FirstRow??0)-3)*27*zoom));
    }
    internal void MoveSelection(int rowDelta,int columnDelta,bool extend)=>surface.MoveSelection(rowDelta,columnDelta,extend);
    /// <summary>
    /// Zoom is held between half and 1.75 times normal size.
    /// </summary>
    public void SetZoom(double value){zoom=Math.Clamp(value,.5,1.75);surface.LayoutTransform=new ScaleTransform(zoom,zoom);surface.InvalidateVisual();}
    private sealed class SheetSurface:FrameworkElement
    {
        private readonly CompanySheetPreview owner;
        private WorkbookSheetData? sheet;
        private Dictionary<int,WorkbookRow> rows=new();
        private int anchorRow=1,anchorColumn=1,activeRow=1,activeColumn=1;
        public CompanyRange? Selection{get;private set;}
        public SheetSurface(CompanySheetPreview owner){this.owner=owner;}
        public void SetSheet(WorkbookSheetData value,CompanyRange? highlight)
        {
            // Rows are indexed by RowIndex for lookup during rendering. ToDictionary throws if two
            // rows share an index.
            sheet=value;rows=value.Rows.ToDictionary(r=>r.RowIndex);
            Selection=highlight;anchorRow=highlight?.FirstRow??1;anchorColumn=highlight?.FirstColumn??1;activeRow=highlight?.LastRow??1;activeColumn=highlight?.LastColumn??1;
            // The grid is at least 12 columns wide and 40 rows tall. A widest cell in column 20
            // gives a width of 52+20*106 = 2172. Height comes from the last row in the list, not
            // from the largest index.
            Width=52+Math.Max(12,value.Rows.SelectMany(r=>r.Cells.Keys).DefaultIfEmpty(1).Max())*106;
            Height=30+Math.Max(40,value.Rows.LastOrDefault()?.RowIndex??1)*27;
            Focusable=true;InvalidateVisual();
        }
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);if(sheet is null)return;
            var x=owner.scroll.HorizontalOffset/owner.zoom;var y=owner.scroll.VerticalOffset/owner.zoom;
            var view=new Rect(x,y,Math.Max(1,owner.scroll.ViewportWidth/owner.zoom),Math.Max(1,owner.scroll.ViewportHeight/owner.zoom));
            dc.DrawRectangle(Brushes.White,null,new(0,0,Width,Height));
            // Maps the viewport to the cell rows and columns it shows. For example, y = 300 gives
            // (300-30)/27 = 10 as the first row. The range adds 4 extra rows and 3 extra columns
            // and is capped at the grid's extent.
            var firstDataRow=Math.Max(1,(int)((y-30)/27));
            var lastDataRow=Math.Min((int)((Height-30)/27),firstDataRow+(int)(view.Height/27)+4);
            var firstDataColumn=Math.Max(1,(int)((x-52)/106));
            var lastDataColumn=Math.Min((int)((Width-52)/106),firstDataColumn+(int)(view.Width/106)+3);
            var pen=new Pen(new SolidColorBrush(Color.FromRgb(221,231,242)),.6);
            var seen=new HashSet<string>();
            for(var row=firstDataRow;row<=lastDataRow;row++)for(var column=firstDataColumn;column<=lastDataColumn;column++)
            {
                // A merged range is drawn once, as a single rectangle from its top-left cell, and
                // the seen set keyed by Reference skips its other cells. Its text comes from the
                // top-left cell.
                var merged=sheet.MergedRanges?.FirstOrDefault(m=>row>=m.StartRow&&row<=m.EndRow&&column>=m.StartColumn&&column<=m.EndColumn);
                var r=merged?.StartRow??row;var c=merged?.StartColumn??column;if(merged!=null&&!seen.Add(merged.Reference))continue;
                var rect=new Rect(52+(c-1)*106,30+(r-1)*27,(merged?.EndColumn-c+1??1)*106,(merged?.EndRow-r+1??1)*27);
                var highlighted=Selection?.Contains(row,column)==true;dc.DrawRectangle(highlighted?new SolidColorBrush(Color.FromRgb(233,243,255)):Brushes.White,pen,rect);
                // A cell's value is shown when it is non-empty, and its formula with a leading "="
                // otherwise. Cells that have a formula are drawn bold.
                if(rows.TryGetValue(r,out var sheetRow)&&sheetRow.Cells.TryGetValue(c,out var cell)){var formula=cell.Value.Length>0?cell.Value:cell.Formula==null?"":"="+cell.Formula;DrawText(dc,formula,rect,new SolidColorBrush(Color.FromRgb(30,55,84)),cell.Formula!=null);}
            }
            // The header band and gutter are drawn at the scroll offset after the cells, so they
            // stay fixed on top while the cells scroll beneath them.
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(245,249,253)),pen,new Rect(x,y,view.Width,30));dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(245,249,253)),pen,new Rect(x,y,52,view.Height));
            for(var column=firstDataColumn;column<=lastDataColumn;column++)DrawText(dc,OpenXmlWorkbookProbeService.ColumnName(column),new Rect(52+(column-1)*106,y,106,30),Brushes.SteelBlue,true);for(var row=firstDataRow;row<=lastDataRow;row++)DrawText(dc,row.ToString(CultureInfo.InvariantCulture),new Rect(x,30+(row-1)*27,52,27),Brushes.SteelBlue,false);
            // The selection outline is drawn last, over cells and headers alike.
            if(Selection is {} s)dc.DrawRectangle(null,new Pen(new SolidColorBrush(Color.FromRgb(8,108,255)),1.8),new Rect(52+(s.FirstColumn-1)*106,30+(s.FirstRow-1)*27,(s.LastColumn-s.FirstColumn+1)*106,s.Height*27));
        }
        private void DrawText(DrawingContext dc,string value,Rect rect,Brush brush,bool bold)
        {
            // Text is inset 5 px, limited to the cell's size less that inset, and ends in an
            // ellipsis when it is too long. The clip keeps overflowing glyphs inside the cell.
            var text=new FormattedText(value,CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface(new FontFamily("Segoe UI"),FontStyles.Normal,bold?FontWeights.SemiBold:FontWeights.Normal,FontStretches.Normal),11,brush,VisualTreeHelper.GetDpi(this).PixelsPerDip){MaxTextWidth=Math.Max(1,rect.Width-10),MaxTextHeight=Math.Max(1,rect.Height-5),Trimming=TextTrimming.CharacterEllipsis};
            dc.PushClip(new RectangleGeometry(rect));dc.DrawText(text,new Point(rect.X+5,rect.Y+5));dc.Pop();
        }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // The click point becomes a 1-based cell, clamped to the grid. Without Shift the
            // anchor moves to that cell, so a plain click selects one cell and a Shift+click
            // extends from the old anchor.
            base.OnMouseLeftButtonDown(e);Focus();var p=e.GetPosition(this);activeRow=Math.Clamp((int)((p.Y-30)/27)+1,1,(int)((Height-30)/27));activeColumn=Math.Clamp((int)((p.X-52)/106)+1,1,(int)((Width-52)/106));if((Keyboard.Modifiers&ModifierKeys.Shift)==0){anchorRow=activeRow;anchorColumn=activeColumn;}
            Selection=new(Math.Min(activeRow,anchorRow),Math.Max(activeRow,anchorRow),Math.Min(activeColumn,anchorColumn),Math.Max(activeColumn,anchorColumn));owner.SelectionChanged?.Invoke();InvalidateVisual();e.Handled=true;
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if(e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
            {
                // Up and Down change only the row and Left and Right only the column. Shift
                // extends from the anchor instead of moving it.
                MoveSelection(e.Key==Key.Up?-1:e.Key==Key.Down?1:0,e.Key==Key.Left?-1:e.Key==Key.Right?1:0,(Keyboard.Modifiers&ModifierKeys.Shift)!=0);
                e.Handled=true;
            }
        }
        public void MoveSelection(int rowDelta,int columnDelta,bool extend)
        {
            // The active cell is clamped to the grid extents. BringIntoView then asks the
            // enclosing ScrollViewer to scroll that cell's rectangle into sight.
            activeRow=Math.Clamp(activeRow+rowDelta,1,(int)((Height-30)/27));activeColumn=Math.Clamp(activeColumn+columnDelta,1,(int)((Width-52)/106));
            if(!extend){anchorRow=activeRow;anchorColumn=activeColumn;}
            Selection=new(Math.Min(activeRow,anchorRow),Math.Max(activeRow,anchorRow),Math.Min(activeColumn,anchorColumn),Math.Max(activeColumn,anchorColumn));
            BringIntoView(new Rect(52+(activeColumn-1)*106,30+(activeRow-1)*27,106,27));owner.SelectionChanged?.Invoke();InvalidateVisual();
        }
    }
}

/*
 * A WPF rich text box for editing a request body, converting between its FlowDocument and a
 * restricted HTML form. Load cleans incoming HTML and parses it as XML through ReadBlocks and
 * ReadInline, and falls back to plain-text paragraphs when parsing fails. Html serializes the
 * blocks back through BlockHtml and InlineHtml. LoadSynchronized first tries to swap only the
 * tagged engineering section, then tries to reuse matching existing blocks, and otherwise reloads;
 * both partial paths restore the scroll offset. Paragraph.Tag values "p", "h1" and "h2" and the
 * Section tag "data-rfq-engineering" are shared markers that the reading and writing code both
 * depend on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using RenriRio.Core.Procurement;

namespace RenriRio.Wpf.Controls;

public sealed class RfqRichBodyEditor : RichTextBox
{
    /// <summary>
    /// Binds Ctrl+B/I/U to the bold, italic and underline toggles and Ctrl+L/E/R/J to left, centre,
    /// right and justify alignment, targeting this editor.
    /// </summary>
    public RfqRichBodyEditor()
    {
        AcceptsReturn = true; VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        foreach (var (key, command) in new (Key, RoutedUICommand)[]{(Key.B,EditingCommands.ToggleBold),(Key.I,EditingCommands.ToggleItalic),(Key.U,EditingCommands.ToggleUnderline),(Key.L,EditingCommands.AlignLeft),(Key.E,EditingCommands.AlignCenter),(Key.R,EditingCommands.AlignRight),(Key.J,EditingCommands.AlignJustify)})
            InputBindings.Add(new KeyBinding(command,new KeyGesture(key,ModifierKeys.Control)){CommandTarget=this});
    }
    /// <summary>
    /// The getter trims the trailing line break a FlowDocument reports after its last paragraph.
    /// The setter replaces the document only when the plain text differs, so assigning the text
    /// already shown keeps its formatting.
    /// </summary>
    public string Text { get => new TextRange(Document.ContentStart,Document.ContentEnd).Text.TrimEnd('\r','\n'); set { var doc=PlainDocument(value); if(Text!=new TextRange(doc.ContentStart,doc.ContentEnd).Text.TrimEnd('\r','\n')) Document=doc;} }
    /// <summary>
    /// The outer div takes its dir from the control's FlowDirection; each block adds its own dir.
    /// </summary>
    public string Html => "<div dir=\""+(FlowDirection==System.Windows.FlowDirection.RightToLeft?"rtl":"ltr")+"\">"+string.Concat(Document.Blocks.Select(BlockHtml))+"</div>";
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e){base.OnPropertyChanged(e);
        // Keeps the document's direction in step whenever the control's FlowDirection changes.
        if(e.Property==FlowDirectionProperty&&Document is{} d)d.FlowDirection=FlowDirection;
    }
    public void Clear()=>Text="";
    /// <summary>
    /// Only "ar" maps to right-to-left. Each paragraph is updated, including those nested in
    /// sections, lists and table cells.
    /// </summary>
    public void SetDirection(string language){FlowDirection=language=="ar"?System.Windows.FlowDirection.RightToLeft:System.Windows.FlowDirection.LeftToRight;Document.FlowDirection=FlowDirection;foreach(var p in Paragraphs(Document.Blocks))p.FlowDirection=FlowDirection;}
    public void Load(string text,string? html,string language){FlowDirection=language=="ar"?System.Windows.FlowDirection.RightToLeft:System.Windows.FlowDirection.LeftToRight;
        if(string.IsNullOrWhiteSpace(html)){Document=PlainDocument(text);return;}
        // Rewrites HTML-style line breaks into XML form so XElement.Parse accepts them; for
        // example "<br>" becomes "<br />".
        var safe=RfqSafeHtml.Clean(html,text,language);safe=System.Text.RegularExpressions.Regex.Replace(safe,"<br\\s*/?>","<br />",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        try
        {
            // Wrapping in <root> lets several top-level elements parse as one document. Markup
            // that is not well-formed XML throws and falls back to plain text.
            var xml=XElement.Parse("<root>"+safe+"</root>",LoadOptions.PreserveWhitespace);
            var doc=NewDocument();ReadBlocks(xml,doc.Blocks);
            // An empty result still leaves one editable paragraph.
            if(doc.Blocks.Count==0)doc.Blocks.Add(new Paragraph());
            Document=doc;
        }
        catch(System.Xml.XmlException){Document=PlainDocument(text);}
    }
    /// <summary>Replaces the body while reusing the editor's existing blocks and scroll position where possible;
    /// otherwise reloads the whole document.</summary>
    public void LoadSynchronized(string text,string? html,string language)
    {
        // Order matters: the narrow section swap is tried first, then block reuse, then a full
        // reload.
        if(!TrySynchronizeGenerated(html,language)&&!TrySynchronizeProfileParagraphs(text,html,language))Load(text,html,language);
    }
    bool TrySynchronizeProfileParagraphs(string text,string? html,string language)
    {
        // Declines when the direction would change or there is no HTML, because reused blocks
        // would keep their old direction.
        if(FlowDirection!=(language=="ar"?System.Windows.FlowDirection.RightToLeft:System.Windows.FlowDirection.LeftToRight)||string.IsNullOrWhiteSpace(html))return false;
        var replacement=NewDocument();
        try
        {
            var safe=RfqSafeHtml.Clean(html,text,language);safe=System.Text.RegularExpressions.Regex.Replace(safe,"<br\\s*/?>","<br />",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            ReadBlocks(XElement.Parse("<root>"+safe+"</root>",LoadOptions.PreserveWhitespace),replacement.Blocks);
        }
        catch(System.Xml.XmlException){return false;}
        // Maps each current block's serialized HTML to a queue of (index, block) in document
        // order, so duplicate blocks are queued in order.
        var old=Document.Blocks.ToArray();var next=replacement.Blocks.ToArray();var candidates=new Dictionary<string,Queue<(int Index,Block Block)>>(StringComparer.Ordinal);
        for(var index=0;index<old.Length;index++)
        {
            var key=BlockHtml(old[index]);if(!candidates.TryGetValue(key,out var queue))candidates[key]=queue=new();queue.Enqueue((index,old[index]));
        }
        // lastOldIndex keeps matches increasing, so reused old blocks keep their relative order.
        var reused=new List<Block>();int lastOldIndex=-1;
        // Greedy match: each new block takes the earliest unused old block with identical HTML
        // after the last match. For old [A,B,A] and new [A,A], the first A takes index 0, the
        // second takes index 2, and B is dropped.
        foreach(var block in next)
        {
            if(candidates.TryGetValue(BlockHtml(block),out var queue))
            {
                while(queue.TryPeek(out var stale)&&stale.Index<=lastOldIndex)queue.Dequeue();
                if(queue.TryDequeue(out var match)){lastOldIndex=match.Index;reused.Add(match.Block);continue;}
            }
            // With no match, the freshly parsed block is used.
            reused.Add(block);
        }
        // BeginChange groups the whole rewrite into one change; the offset is captured before any
        // edit.
        var keep=reused.ToHashSet();var viewOffset=VerticalOffset;BeginChange();
        try{
            // Removing unmatched old blocks first leaves the survivors in the same order they
            // appear in reused.
            foreach(var block in old)if(!keep.Contains(block))Document.Blocks.Remove(block);
            // word walks the surviving old blocks; new blocks are inserted before it. For old
            // [A,B] and reused [A,X,B], A advances word to B, X goes before B, and B advances past
            // it.
            var word=Document.Blocks.FirstBlock;
            foreach(var block in reused)
            {
                if(ReferenceEquals(block,word)){word=word.NextBlock;continue;}
                // A block can belong to only one collection, so it is detached from the
                // replacement document before insertion.
                replacement.Blocks.Remove(block);if(word is null)Document.Blocks.Add(block);else Document.Blocks.InsertBefore(word,block);
            }
        }
        finally{EndChange();}
        ScrollToVerticalOffset(viewOffset);return true;
    }
    public bool TrySynchronizeGenerated(string? html,string language)
    {
        if(FlowDirection!=(language=="ar"?System.Windows.FlowDirection.RightToLeft:System.Windows.FlowDirection.LeftToRight))return false;
        // Identical HTML needs no change and counts as success.
        var old=Html;if(old==html)return true;
        var oldText=RfqGeneratedContent.Extract(old);var newText=RfqGeneratedContent.Extract(html);
        // Both versions must contain generated content, or there is nothing to swap.
        if(oldText.Length==0||newText.Length==0)return false;
        // Everything outside the generated part must be structurally identical; otherwise the
        // caller falls back to the other paths.
        try{if(!XNode.DeepEquals(CloneWithoutGenerated(old),CloneWithoutGenerated(html!)))return false;}catch(System.Xml.XmlException){return false;}
        // Uses the first engineering section found depth-first in the live document.
        var container=FindGenerated(Document.Blocks);if(container is null)return false;
        var replacement=new Section();
        // newText must have a single root element; its children become the new blocks.
        try{ReadBlocks(XElement.Parse(newText,LoadOptions.PreserveWhitespace),replacement.Blocks);}
        catch(System.Xml.XmlException){return false;}
        var viewOffset=VerticalOffset;BeginChange();
        try{
            // Only the section's children change; blocks outside it are untouched.
            container.Blocks.Clear();
            // ToArray snapshots the collection because each move removes a block from it; removal
            // also frees the block's single parent.
            foreach(var block in replacement.Blocks.ToArray()){replacement.Blocks.Remove(block);container.Blocks.Add(block);}
        }
        finally{EndChange();}
        ScrollToVerticalOffset(viewOffset);
        return true;
    }
    /// <summary>
    /// The base for every loaded document: it copies the control's direction and font family and
    /// sets a fixed 13-point size, normal weight and a fixed foreground colour.
    /// </summary>
    FlowDocument NewDocument()=>new(){PagePadding=new(6),FlowDirection=FlowDirection,TextAlignment=System.Windows.TextAlignment.Left,FontFamily=FontFamily,FontSize=13,FontWeight=FontWeights.Normal,FontStyle=FontStyles.Normal,Foreground=new SolidColorBrush(Color.FromRgb(17,28,56))};
    /// <summary>
    /// CRLF is normalized, a blank line splits paragraphs, and a single newline becomes a
    /// LineBreak. For example, "a\nb\n\nc" gives [a, break, b] and [c]. An empty string gives one
    /// empty paragraph.
    /// </summary>
    FlowDocument PlainDocument(string text){var doc=NewDocument();foreach(var para in text.Replace("\r\n","\n").Split("\n\n")){var p=new Paragraph{Margin=new(0,0,0,8),FlowDirection=FlowDirection};var lines=para.Split('\n');for(var i=0;i<lines.Length;i++){if(i>0)p.Inlines.Add(new LineBreak());p.Inlines.Add(new Run(lines[i]));}doc.Blocks.Add(p);}return doc;}

    /// <summary>
    /// A paragraph without a string Tag, or no paragraph at the caret, reports "p".
    /// </summary>
    public string ParagraphStyle=>Selection.Start.Paragraph?.Tag as string??"p";
    public void ApplyParagraphStyle(string style)
    {if(style is not ("p"or"h1"or"h2"))throw new ArgumentOutOfRangeException(nameof(style));BeginChange();
        // Styles the paragraph holding the selection start, plus every paragraph overlapping a
        // non-empty selection. The comparisons are strict, so a paragraph that only touches a
        // selection edge is left out.
        try{foreach(var p in Paragraphs(Document.Blocks).Where(p=>ReferenceEquals(p,Selection.Start.Paragraph)||(!Selection.IsEmpty&&p.ContentStart.CompareTo(Selection.End)<0&&p.ContentEnd.CompareTo(Selection.Start)>0)))StyleParagraph(p,style);}finally{EndChange();}Focus();}
    static void StyleParagraph(Paragraph p,string tag)
    {p.Tag=tag;p.FontSize=tag=="h1"?22:tag=="h2"?17:13;p.FontWeight=tag=="p"?FontWeights.Normal:FontWeights.SemiBold;p.Margin=new(0,tag=="p"?0:4,0,8);}
    /// <summary>
    /// Recurses depth-first through sections, list items and table cells. Other block kinds yield
    /// nothing.
    /// </summary>
    static IEnumerable<Paragraph> Paragraphs(BlockCollection blocks)
    {
        foreach(var block in blocks)
        {
            if(block is Paragraph p){yield return p;continue;}
            if(block is Section s){foreach(var child in Paragraphs(s.Blocks))yield return child;continue;}
            if(block is List list){foreach(var item in list.ListItems)foreach(var child in Paragraphs(item.Blocks))yield return child;continue;}
            if(block is Table table)foreach(var cell in table.RowGroups.SelectMany(g=>g.Rows).SelectMany(r=>r.Cells))foreach(var child in Paragraphs(cell.Blocks))yield return child;
        }
    }
    public Hyperlink? SelectedHyperlink
    {get{for(DependencyObject? o=Selection.Start.Parent;o is not null;o=LogicalTreeHelper.GetParent(o))if(o is Hyperlink link)return link;return null;}}

    public static bool SafeLink(string? value,out Uri uri)
    {
        // Accepts only absolute http, https and mailto URIs after trimming; a relative path such
        // as docs/a fails. On failure uri is null.
        if(Uri.TryCreate(value?.Trim(),UriKind.Absolute,out uri!)&&uri.Scheme is "https"or"http"or"mailto")return true;
        uri=null!;return false;
    }
    public bool ApplyHyperlink(string address,string label)
    {
        // Positions are snapped inward to valid insertion points.
        if(!SafeLink(address,out var uri))return false;var start=Selection.Start.GetInsertionPosition(LogicalDirection.Forward);var end=Selection.End.GetInsertionPosition(LogicalDirection.Backward);
        // A non-empty selection that spans paragraphs is refused before any change is made.
        if(!Selection.IsEmpty&&!ReferenceEquals(start?.Paragraph,end?.Paragraph))return false;BeginChange();
        // An existing link gets the new target, and its text is replaced only when a label is
        // given. Otherwise an empty selection is filled with the label, or the address if there is
        // no label, and the selection is then wrapped.
        try{if(SelectedHyperlink is {} link){link.NavigateUri=uri;if(label.Length>0){link.Inlines.Clear();link.Inlines.Add(new Run(label));}}
        else{if(Selection.IsEmpty)Selection.Text=label.Length>0?label:address;start=Selection.Start.GetInsertionPosition(LogicalDirection.Forward);end=Selection.End.GetInsertionPosition(LogicalDirection.Backward);if(start is null||end is null)return false;link=new(start,end){NavigateUri=uri};}}finally{EndChange();}Focus();return true;
    }
    /// <summary>
    /// Replaces the selection and puts the caret after the inserted value.
    /// </summary>
    public void InsertValue(string value){Selection.Text=value;CaretPosition=Selection.End;Focus();}
    /// <summary>Toggles bold ("Strong"), italic ("Em") or underline ("U") on the selection.</summary>
    public void ToggleInline(string tag){(tag switch{"Strong"=>EditingCommands.ToggleBold,"Em"=>EditingCommands.ToggleItalic,_=>EditingCommands.ToggleUnderline}).Execute(null,this);Focus();}
    public void ToggleBulletList(){EditingCommands.ToggleBullets.Execute(null,this);Focus();}
    public void ToggleNumberedList(){EditingCommands.ToggleNumbering.Execute(null,this);Focus();}
    /// <summary>
    /// Stores logical alignment; BlockHtml converts it to a physical side.
    /// </summary>
    public void SetAlignment(TextAlignment alignment){Selection.ApplyPropertyValue(Paragraph.TextAlignmentProperty,alignment);Focus();}

    /// <summary>
    /// The output also serves as the matching key in TrySynchronizeProfileParagraphs, so any change
    /// here changes which blocks count as equal.
    /// </summary>
    static string BlockHtml(Block block){
        // The tag comes from Tag, defaulting to p. Alignment is written as a physical side, so an
        // RTL paragraph with TextAlignment.Left writes align="right".
        if(block is Paragraph p){var tag=p.Tag as string is "h1"or"h2"?p.Tag as string:"p";return $"<{tag} align=\"{PhysicalAlignment(p.TextAlignment,p.FlowDirection).ToString().ToLowerInvariant()}\" dir=\""+(p.FlowDirection==System.Windows.FlowDirection.RightToLeft?"rtl":"ltr")+"\" style=\"margin:0 0 8px 0\">"+string.Concat(p.Inlines.Select(InlineHtml))+$"</{tag}>";}
        if(block is Table table)
        {
            var rows=string.Concat(table.RowGroups.Select(group=>
            {
                // A row group tagged "thead" renders as th cells in a thead; all others render as
                // td cells in a tbody, with the styles inlined.
                var header=group.Tag as string=="thead";var tag=header?"th":"td";var part=header?"thead":"tbody";
                var cellStyle=header?"padding:7px 8px;border-bottom:1px solid #dce2ea;vertical-align:top;background-color:#f3f5f8;font-weight:bold":"padding:7px 8px;border-bottom:1px solid #dce2ea;vertical-align:top";
                return "<"+part+">"+string.Concat(group.Rows.Select(r=>"<tr>"+string.Concat(r.Cells.Select(c=>"<"+tag+" style=\""+cellStyle+"\">"+string.Concat(c.Blocks.Select(BlockHtml))+"</"+tag+">"))+"</tr>"))+"</"+part+">";
            }));
            // The opening table tag comes from RfqScheduleHtml.OpenTable; the closing tag is added
            // here.
            return RfqScheduleHtml.OpenTable(table.FlowDirection==System.Windows.FlowDirection.RightToLeft)+rows+"</table>";
        }
        // Only the Decimal marker maps to ol; every other marker style becomes ul.
        if(block is List list){var tag=list.MarkerStyle==TextMarkerStyle.Decimal?"ol":"ul";return $"<{tag} dir=\""+(list.FlowDirection==System.Windows.FlowDirection.RightToLeft?"rtl":"ltr")+"\">"+string.Concat(list.ListItems.Select(i=>"<li>"+string.Concat(i.Blocks.Select(BlockHtml))+"</li>"))+$"</{tag}>";}
        // The engineering section keeps its marker element so it is found again after reload.
        // Other sections are flattened into their children.
        if(block is Section section)return Equals(section.Tag,"data-rfq-engineering")?"<section data-rfq-engineering=\"1\">"+string.Concat(section.Blocks.Select(BlockHtml))+"</section>":string.Concat(section.Blocks.Select(BlockHtml));
        // Any other block kind is dropped from the HTML.
        return "";
    }
    static string InlineHtml(Inline inline)
    {
        if(inline is LineBreak)return "<br />";
        // Run text is HTML-encoded and spans recurse. Other inline kinds contribute no text.
        var value=inline is Run r?WebUtility.HtmlEncode(r.Text):inline is Span s?string.Concat(s.Inlines.Select(InlineHtml)):"";
        // Emits strong only where bold begins: a Run inside a Bold span inherits bold, so only the
        // span is wrapped.
        if(inline.FontWeight==FontWeights.Bold&&(inline.Parent as TextElement)?.FontWeight!=FontWeights.Bold)value=$"<strong>{value}</strong>";
        if(inline.FontStyle==FontStyles.Italic&&(inline.Parent as TextElement)?.FontStyle!=FontStyles.Italic)value=$"<em>{value}</em>";
        // A paragraph parent is not an Inline, so underline on a top-level inline is always
        // emitted.
        if(inline.TextDecorations?.Any(x=>x.Location==TextDecorationLocation.Underline)==true&&(inline.Parent as Inline)?.TextDecorations?.Any(x=>x.Location==TextDecorationLocation.Underline)!=true)value=$"<u>{value}</u>";
        // Link targets are re-checked with SafeLink; an unsafe target leaves the text unlinked.
        if(inline is Hyperlink link&&SafeLink(link.NavigateUri?.AbsoluteUri,out var uri))value=$"<a href=\"{WebUtility.HtmlEncode(uri.AbsoluteUri)}\">{value}</a>";
        // Only a locally set direction is written, as an isolated span.
        if(inline.ReadLocalValue(FlowDirectionProperty)!=DependencyProperty.UnsetValue)value=$"<span dir=\"{(inline.FlowDirection==System.Windows.FlowDirection.RightToLeft?"rtl":"ltr")}\" style=\"unicode-bidi:isolate\">{value}</span>";
        return value;
    }
    /// <summary>
    /// In RTL, Left and Right swap while Center and Justify stay the same. The swap is its own
    /// inverse, so reading and writing share it.
    /// </summary>
    static System.Windows.TextAlignment PhysicalAlignment(System.Windows.TextAlignment alignment,System.Windows.FlowDirection direction)=>
        direction==System.Windows.FlowDirection.RightToLeft?alignment switch{System.Windows.TextAlignment.Left=>System.Windows.TextAlignment.Right,System.Windows.TextAlignment.Right=>System.Windows.TextAlignment.Left,_=>alignment}:alignment;
    /// <summary>
    /// Loose text and unrecognized elements collect into the current implicit paragraph. Every
    /// block element resets it, so later loose content starts a new paragraph.
    /// </summary>
    static void ReadBlocks(XElement parent,BlockCollection blocks){Paragraph?current=null;
        foreach(var node in parent.Nodes()){if(node is XText text&&string.IsNullOrWhiteSpace(text.Value))continue;if(node is XElement el){var name=el.Name.LocalName.ToLowerInvariant();
            // Always creates three star columns in a 7:1.5:1.5 ratio, whatever the cell count.
            if(name=="table"){current=null;var table=new Table{CellSpacing=0};table.Margin=new(0,0,0,12);table.FlowDirection=el.Attribute("dir")?.Value=="rtl"?System.Windows.FlowDirection.RightToLeft:System.Windows.FlowDirection.LeftToRight;table.Columns.Add(new TableColumn{Width=new(7,GridUnitType.Star)});table.Columns.Add(new TableColumn{Width=new(1.5,GridUnitType.Star)});table.Columns.Add(new TableColumn{Width=new(1.5,GridUnitType.Star)});
                foreach(var group in el.Elements()){var header=group.Name.LocalName=="thead";var rowGroup=new TableRowGroup{Tag=header?"thead":"tbody"};table.RowGroups.Add(rowGroup);
                    // A tr placed directly under the table forms a one-row group. Cell content is
                    // read recursively, then its paragraph margins are zeroed and header text is
                    // made bold.
                    foreach(var tr in group.Name.LocalName=="tr"?new[]{group}:group.Elements("tr")){var row=new TableRow();rowGroup.Rows.Add(row);foreach(var cellEl in tr.Elements().Where(x=>x.Name.LocalName is "td"or"th")){var cell=new TableCell{Padding=new(8,7,8,7),BorderThickness=new(0,0,0,1),BorderBrush=new SolidColorBrush(Color.FromRgb(220,226,234))};if(header)cell.Background=new SolidColorBrush(Color.FromRgb(243,245,248));row.Cells.Add(cell);ReadBlocks(cellEl,cell.Blocks);foreach(var child in Paragraphs(cell.Blocks)){child.Margin=new(0);if(header)child.FontWeight=FontWeights.Bold;}}}}
                blocks.Add(table);continue;
            }
            // A div or plain section is flattened into the same collection. Only a section marked
            // "1" becomes a tagged engineering Section.
            if(name is "div"or"section"){current=null;if(name=="section"&&(string?)el.Attribute("data-rfq-engineering")=="1"){var engineering=new Section{Tag="data-rfq-engineering"};ReadBlocks(el,engineering.Blocks);blocks.Add(engineering);continue;}ReadBlocks(el,blocks);continue;}
            // h1 keeps h1 and h2 to h6 become h2. The block is added before align is read so it
            // can inherit the surrounding direction that PhysicalAlignment needs, and align parses
            // case-insensitively.
            if(name is "p"or"h1"or"h2"or"h3"or"h4"or"h5"or"h6"){current=null;var block=new Paragraph();StyleParagraph(block,name=="h1"?"h1":name.StartsWith("h")?"h2":"p");var direction=el.Attribute("dir");if(direction is not null)block.FlowDirection=direction.Value=="rtl"?System.Windows.FlowDirection.RightToLeft:System.Windows.FlowDirection.LeftToRight;blocks.Add(block);if(Enum.TryParse<System.Windows.TextAlignment>((string?)el.Attribute("align"),true,out var align))block.TextAlignment=PhysicalAlignment(align,block.FlowDirection);
                // Child elements become inlines, so nested block markup turns into spans.
                foreach(var child in el.Nodes())block.Inlines.Add(ReadInline(child));continue;}
            // Only li children are read, and an empty li gets an empty paragraph.
            if(name is "ul"or"ol"){current=null;var list=new List{MarkerStyle=name=="ol"?TextMarkerStyle.Decimal:TextMarkerStyle.Disc};list.Margin=new(0,0,0,8);list.Padding=new(24,0,0,0);if(el.Attribute("dir") is {} listDirection)list.FlowDirection=listDirection.Value=="rtl"?System.Windows.FlowDirection.RightToLeft:System.Windows.FlowDirection.LeftToRight;foreach(var li in el.Elements("li")){var item=new ListItem();ReadBlocks(li,item.Blocks);if(item.Blocks.Count==0)item.Blocks.Add(new Paragraph());list.ListItems.Add(item);}blocks.Add(list);continue;}}
            if(current is null){current=new Paragraph{Margin=new(0,0,0,8)};blocks.Add(current);}current.Inlines.Add(ReadInline(node));}
    }
    static Inline ReadInline(XNode node)
    {
        // Nodes that are neither text nor elements become empty runs.
        if(node is XText text)return new Run(text.Value);if(node is not XElement el)return new Run("");var tag=el.Name.LocalName.ToLowerInvariant();if(tag=="br")return new LineBreak();
        // An href that fails SafeLink yields a plain Span that keeps the text without a link.
        Span span=tag switch{"b"or"strong"=>new Bold(),"i"or"em"=>new Italic(),"u"=>new Underline(),"a"=>SafeLink((string?)el.Attribute("href"),out var uri)?new Hyperlink{NavigateUri=uri}:new Span(),_=>new Span()};
        if(el.Attribute("dir") is {} direction)span.FlowDirection=direction.Value=="rtl"?System.Windows.FlowDirection.RightToLeft:System.Windows.FlowDirection.LeftToRight;
        foreach(var child in el.Nodes())span.Inlines.Add(ReadInline(child));return span;
    }

    internal static XElement CloneWithoutGenerated(string value)
    {
        // The value must have a single root. Only the node returned by RfqGeneratedContent.Find is
        // removed before the comparison.
        var clone=XElement.Parse(value,LoadOptions.PreserveWhitespace);var generated=RfqGeneratedContent.Find(clone);generated?.Remove();return clone;
    }
    /// <summary>
    /// Searches only through nested Sections; sections inside lists or tables are not reached.
    /// </summary>
    internal static Section? FindGenerated(BlockCollection blocks)
    {
        foreach(var section in blocks.OfType<Section>())
        {
            if(Equals(section.Tag,"data-rfq-engineering"))return section;
            if(FindGenerated(section.Blocks)is {} nested)return nested;
        }
        return null;
    }
}

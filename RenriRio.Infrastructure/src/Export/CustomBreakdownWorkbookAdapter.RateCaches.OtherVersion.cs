// Kept out of the build (see the csproj's "duplicate of ... kept out" list). From CustomBreakdownWorkbookAdapter.RateCaches.cs:
// another version's CalculateCompanyRateCaches, with its own formula evaluator as local functions (FinalFormula, UserForm,
// QsFormula.FunctionRange, SheetPrefix, RangeAddresses and ParseSum exist nowhere). The built one evaluates each
// final-rate cell through CompanyRateContext (.RateContext) and CompanyFormulaEvaluator.
namespace RenriRio.Infrastructure.Export;

internal static partial class CustomBreakdownWorkbookAdapter
{
    private static void CalculateCompanyRateCaches(
        ZipArchive zip,XDocument book,XDocument rels,IDictionary<Guid,CustomTemplateRateTarget> targets,
        CancellationToken token,bool persist=true)
    {
        var parts=rels.Root!.Elements(Package+"Relationship").ToDictionary(
            r=>(string?)r.Attribute("Id")!,r=>NormalizeWorksheetTarget((string?)r.Attribute("Target")));
        var sheets=book.Descendants(Main+"sheet").ToDictionary(
            s=>(string?)s.Attribute("name")!,s=>parts[(string?)s.Attribute(Office+"id")!],StringComparer.OrdinalIgnoreCase);
        var documents=new Dictionary<string,XDocument>(StringComparer.OrdinalIgnoreCase);
        var lookup=new Dictionary<string,Dictionary<string,XElement>>(StringComparer.OrdinalIgnoreCase);
        var values=new Dictionary<string,decimal>(StringComparer.OrdinalIgnoreCase);
        var visiting=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sheetOrder=book.Descendants(Main+"sheet").Select(s=>(string?)s.Attribute("name")).ToArray();

        // A constant cell counts only if it has a <v> element and Number accepts it. Otherwise the
        // rate cannot be derived.
        decimal Cached(XElement c){var v=(string?)c.Element(Main+"v");
            if(!Number(c,out var n)||v is null)throw new InvalidDataException("A required template output has no cached number.");return n;}
        Dictionary<string,XElement> Cells(string sheet)
        {
            if(!sheets.TryGetValue(sheet,out var part))throw new InvalidDataException("A company formula references a missing worksheet: "+sheet+". Review sheet names before upload.");
            // Each sheet is loaded on first use and kept. The same documents are written back when
            // persist is set.
            if(!documents.TryGetValue(sheet,out var doc))documents[sheet]=doc=Load(zip,part);
            if(lookup.TryGetValue(sheet,out var existing))return existing;
            return lookup[sheet]=doc.Descendants(Main+"c").ToDictionary(c=>(string?)c.Attribute("r")??string.Empty,StringComparer.OrdinalIgnoreCase);
        }
        decimal Value(string sheet,string address)
        {
            var qualified=sheet+"!"+address;
            if(values.TryGetValue(qualified,out var cached))return cached;
            // visiting holds the cells currently on the evaluation stack. Seeing one again means a
            // cycle, while values memoises finished cells.
            if(!visiting.Add(qualified))throw new InvalidDataException("A company formula contains circular template references. Expected column exists only as a helper formula. Fix the formula reference.");
            var c=Cells(sheet)[address];
            var f=c.Element(Main+"f");
            decimal result=f is null?Cached(c):Eval(f.Value,sheet);
            visiting.Remove(qualified);values[qualified]=result;return result;
        }
        decimal Eval(string formula,string current)
        {
            formula=formula.Trim().TrimStart('=').Replace("$","",StringComparison.Ordinal);
            // A recognised final-rate formula is not evaluated term by term. Zero and negative
            // bases are dropped, then the rate is min + sum × (extras + markup). For example,
            // bases 100 and 40 with 0.1 extras and 0.2 markup give 40 + 140 × 0.3 = 82.
            if(FinalFormula(formula.Replace(" ",string.Empty,StringComparison.Ordinal),
                    out var builder,out var controlling))
            {
                var numbers=new[]{builder.BaseCost,builder.Component("MaterialBase"),
                    builder.Component("EquipmentBase"),builder.Component("LabourBase")}
                    .Where(value=>value>0m).ToArray();
                if(numbers.Length==0)throw new InvalidDataException(
                    "The template final formula has no positive calculation base.");
                var unchanged=QsFormula.RoundMoney(numbers.Min()+numbers.Sum()*
                    (controlling.AllocatedExtras+controlling.MarkupRate));
                // The result is also recorded under a "budget!" key for the controlling cell.
                values["budget!"+QsFormula.MakeAddress(controlling.Row,controlling.Column)]=unchanged;
                return unchanged;
            }
            if(UserForm.IsMatch(formula))
                throw new InvalidDataException("The template uses a user form. Review it under Templates and Pricing Logic.");
            if(Unsafe.IsMatch(formula))
                throw new InvalidDataException("The template uses unsupported Excel logic. Review its Templates and Pricing Logic section.");
            foreach(var x in QsFormula.FunctionRange.AnalysisMatches(formula))
                if(!x.Success)throw new InvalidDataException("A company formula has unbalanced functions: "+formula);
            // Ranges are expanded into comma-separated single addresses, keeping any sheet prefix,
            // so the cell scan below sees each cell.
            foreach(Match range in RangeReference.Matches(formula))formula=formula.Replace(range.Value,
                string.Join(",",RangeAddresses(range.Value).Select(a=>SheetPrefix(formula,range.Index)+a)),StringComparison.Ordinal);
            foreach(Match m in CellReference.Matches(formula))
            {
                // Quote parity tells whether a match sits inside a string literal. Matches inside
                // a literal are skipped. A match that is followed by a letter, a digit or "!" is a
                // malformed reference unless it is quoted.
                var starts=formula.Take(m.Index+m.Length).Count(ch=>ch=='"');var first=formula.Take(m.Index).Contains('"');
                if(starts%2!=(first?1:0)||formula.Length>m.Index+m.Length&&(Char.IsLetterOrDigit(formula,m.Index+m.Length)||formula[m.Index+m.Length]=='!')){
                    if(first)continue;throw new InvalidDataException("A company formula cell reference is malformed: "+m.Value);}
                if(CellValue(m.Value,current,formula,m.Index,out var q))values[q]=Value(current, m.Value);
            }
            var parts=new List<string>();var buf=new StringBuilder();bool text=false;int depth=0;
            // The formula is split only on + - * / at bracket depth 0 and outside quotes.
            // Operators become separate entries in parts.
            for(int i=0;i<formula.Length;i++){var ch=formula[i];if(ch=='"'){text=!text;buf.Append(ch);continue;}
                if(!text&&ch is '(')depth++;else if(!text&&ch is ')')depth--;
                if(!text&&depth==0&&ch is '+' or '-' or '*' or '/'){parts.Add(buf.ToString());parts.Add(ch.ToString());buf.Clear();}else buf.Append(ch);}
            if(text||depth!=0)throw new InvalidDataException("A company formula has unbalanced brackets or quotes.");
            if(buf.Length>0)parts.Add(buf.ToString());
            bool Mark(int i,string s)=>Check(ref i,s);
            decimal Next(ref int i)
            {
                if(i>=parts.Count)throw new InvalidDataException("A company template formula ends unexpectedly. Review grouped cells and references.");
                var token=parts[i];i++;
                if(token.Length==0)throw new InvalidDataException(
                    "One company formula has an empty operand. Review its references.");
                if(token[0]is'+' or'-' or'*' or'/'||token=="(")throw new InvalidDataException(
                    "A company formula has an invalid operator or bracket arrangement.");
                if(token==")"){var v=Next(ref i);if(!Mark(i,")")||!Mark(i+1,")"))throw new InvalidDataException(
                    "A company formula has unbalanced or empty brackets. Review grouped cells and references.");i+=2;return v;}
                if(Has(token,0,"("))return decimal.TryParse(token[1..token.LastIndexOf(')')],NumberStyles.Float,CultureInfo.InvariantCulture,out var n)?n:Next(ref i);
                if(Has(token,0,"SUM"))return ParseSum(token);
                if(Has(token,0,"IF")){decimal lv=Next(ref i);if(!Mark(i,">")||!Unsafe.IsMatch(parts[i+1]))throw new InvalidDataException("A company conditional is not a zero test.");var op=parts[i+2];i+=3;decimal rv=Next(ref i),tv=Next(ref i),fv=Next(ref i);
                    var compare=decimal.Compare(lv,0m);var truth=op is ">"?compare>0:op is ">="?compare>=0:op is "<"?compare<0:op is "<="?compare<=0:op is "="?compare==0:op is "<>"?compare!=0:throw new InvalidDataException("Unsupported comparison in company formula.");return truth?tv:fv;}
                if((token[0]is'-' or'.')|| decimal.TryParse(token,NumberStyles.Float,CultureInfo.InvariantCulture,out _))return decimal.Parse(token,NumberStyles.Float,CultureInfo.InvariantCulture);
                if(!CellValue(token,current,formula,0,out var src))throw new InvalidDataException("Unsupported token in company rate formula: "+token);
                values[src]=Value(current,token);return Value(current, token);
            }
            foreach(var token in parts)if(token.Length==0)throw new InvalidDataException(
                "One company formula has an empty operand. Review its references.");
            // Operands and operators must alternate, and the formula may not start or end with an
            // operator when one is present.
            if(parts.Any(p=>p is "+" or "-" or "*" or "/") && parts.First() is "+" or "-" or "*" or "/" ||
               parts.Last() is "+" or "-" or "*" or "/"||
               parts.Zip(parts.Skip(1)).Any(p=>(p.First=="+"||p.First=="-"||p.First=="*"||p.First=="/")==(p.Second=="+"||p.Second=="-"||p.Second=="*"||p.Second=="/")))
                throw new InvalidDataException("One company formula has an invalid operator arrangement.");
            var pending="+";decimal value=0m;
            for(int i=0;i<parts.Count;)
            {
                decimal operand=Next(ref i);
                // Terms are applied strictly left to right with no precedence: 2+3*4 gives 20, not
                // 14. Dividing by zero gives 0 rather than throwing.
                if(pending=="+")value+=operand;else if(pending=="-")value-=operand;else if(pending=="*")value*=operand;else value=operand==0m?0m:value/operand;
                if(i<parts.Count)pending=parts[i++];
            }
            return value;
        }
        // The targets are snapshotted with ToArray so the dictionary can be reassigned while it is
        // being enumerated.
        foreach(var entry in targets.ToArray())
            targets[entry.Key]=entry.Value with{
                CachedRate=Value(entry.Value.SheetName,entry.Value.CellReference)};
        // Only sheets that were actually loaded during evaluation are written back.
        if(persist)foreach(var document in documents)Replace(zip,sheets[document.Key],document.Value);
}

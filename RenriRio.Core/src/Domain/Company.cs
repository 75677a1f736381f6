namespace RenriRio.Core.Domain;

/// <summary>
/// Bounds are inclusive on both ends, so rows 5 to 7 give a Height of 3, and a single cell has
/// FirstRow equal to LastRow.
/// </summary>
public sealed record CompanyRange(int FirstRow,int LastRow,int FirstColumn,int LastColumn)
{ public int Height=>LastRow-FirstRow+1;
  public bool Contains(int row,int column)=>row>=FirstRow&&row<=LastRow&&column>=FirstColumn&&column<=LastColumn; }
public sealed class CompanyComponentRegion
{ public CompanyRange Range{get;set;}=new(1,1,1,1); public string Bucket{get;set;}="All";
  public int DescriptionColumn{get;set;} public int UnitColumn{get;set;} public int QuantityColumn{get;set;} public int RateColumn{get;set;} public int AmountColumn{get;set;} }
public sealed class CompanyItemLayout
{ public string Id{get;set;}=Guid.NewGuid().ToString("N"); public string SheetName{get;set;}=""; public MepDiscipline Discipline{get;set;} public string Name{get;set;}="Company item layout";
  public List<string> ApplicableFamilies{get;set;}=new(); public string LayoutType{get;set;}="RepeatingItemBlock"; public CompanyRange Block{get;set;}=new(1,1,1,1);
  public bool IsDefault{get;set;} public bool Confirmed{get;set;} public decimal Confidence{get;set;}
  public CompanyRange UsedRange{get;set;}=new(1,1,1,1); public List<CompanyRange> FixedRegions{get;set;}=new(); public List<CompanyRange> DynamicRegions{get;set;}=new(); public List<CompanyRange> OldBlocks{get;set;}=new();
  public Dictionary<string,int> CostColumns{get;set;}=new(); public Dictionary<string,CompanyCell> CostInputs{get;set;}=new(); public List<CompanyComponentRegion> Components{get;set;}=new();
  public List<CompanyCell> CommercialInputs{get;set;}=new();
  public string PatternFingerprint{get;set;}=""; public CompanyCell? Header{get;set;} public CompanyCell? Section{get;set;} public CompanyCell? Description{get;set;} public CompanyCell? Unit{get;set;} public CompanyCell? Quantity{get;set;} public CompanyCell? ItemCode{get;set;} public CompanyCell? Size{get;set;} public CompanyCell? DirectCost{get;set;} public CompanyCell? FinalRate{get;set;}
  public bool Horizontal{get;set;} public int HeaderRow{get;set;} public List<string> Evidence{get;set;}=new();
  /// <summary>True for a layout generated for a discipline the company workbook left out (it gets its own copied sheet).</summary>
  public bool Auto{get;set;}
  /// <summary>
  /// The roles the layout gives a column, as words ("Final Rate", "Material", "Quantity"...), so a
  /// cell's pricing or configuration role can be told from the column it sits in.
  /// </summary>
  public string FormulaColumnName(int column)
  { var named=new (string Name,CompanyCell? Cell)[]{("Description",Description),("Unit",Unit),("Quantity",Quantity),("Item Code",ItemCode),("Size",Size),("Section",Section),("Direct Cost",DirectCost),("Final Rate",FinalRate)}
      .Where(p=>p.Cell?.Column==column).Select(p=>p.Name)
      .Concat(CostColumns.Where(p=>p.Value==column).Select(p=>p.Key)).Concat(CostInputs.Where(p=>p.Value.Column==column).Select(p=>p.Key))
      .Concat(Components.SelectMany(c=>new[]{(c.DescriptionColumn,"Description"),(c.UnitColumn,"Unit"),(c.QuantityColumn,"Quantity"),(c.RateColumn,"Rate"),(c.AmountColumn,"Amount")}).Where(p=>p.Item1==column).Select(p=>p.Item2));
    // Bucket keys such as "InstallationLabour" are split into words.
    return System.Text.RegularExpressions.Regex.Replace(string.Join(" ",named.Distinct()),"(?<=[a-z])(?=[A-Z])"," "); }
  /// <summary>
  /// A layout is usable only for Mechanical or Electrical, with Description and FinalRate set and every set
  /// cell inside Block. Block must lie within the sheet's 1,048,576 rows and 16,384 columns.
  /// ColumnItems needs Block to start after column 1. Horizontal needs a header row above Block.
  /// Otherwise DirectCost, at least one component and a Block taller than two rows are required,
  /// and each component must fit wholly in Block. Unconfirmed layouts need a confidence of at least
  /// 0.8.
  /// </summary>
  public bool IsUsable=>((Discipline==MepDiscipline.Mechanical||Discipline==MepDiscipline.Electrical)&&Description is not null&&FinalRate is not null&&Block.FirstRow>0&&Block.LastRow<=1_048_576&&Block.FirstColumn>0&&Block.LastColumn<=16_384&&new[]{Description,FinalRate}.All(p=>Block.Contains(p.Row,p.Column)))
    && (DirectCost is null || Block.Contains(DirectCost.Row,DirectCost.Column))
    && (Section is null || Block.Contains(Section.Row,Section.Column))
    && (Unit is null || Block.Contains(Unit.Row,Unit.Column))
    && (Quantity is null || Block.Contains(Quantity.Row,Quantity.Column))
    && (ItemCode is null || Block.Contains(ItemCode.Row,ItemCode.Column))
    && (Size is null || Block.Contains(Size.Row,Size.Column))
    && (LayoutType=="ColumnItems" ? Block.FirstColumn>1 :
       Horizontal ? HeaderRow>0 && HeaderRow<Block.FirstRow :
       Components.Count>0 && DirectCost is not null && Components.All(c=>c.DescriptionColumn>0 && c.QuantityColumn>0 && c.RateColumn>0 && c.AmountColumn>0 && c.Range.Height>0 && Block.Contains(c.Range.FirstRow,c.Range.FirstColumn) && Block.Contains(c.Range.LastRow,c.Range.LastColumn)) && Block.Height>2)
    && (Confirmed||Confidence>=.8m);
  /// <summary>
  /// The sheet name comes first, so layouts from different sheets are told apart.
  /// </summary>
  public override string ToString()=>SheetName+" · "+Name; }

/*
 * Holds a spreadsheet in memory: each sheet keeps its rows of cells along with layout settings
 * such as column widths, row heights, hidden columns, merges, frozen rows and an auto-filter row.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using NPOI.XSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using System.Collections.Generic;

namespace RenriRio.Infrastructure.Export;
/// <summary>
/// A cell can carry a value, a formula or both, and its style index defaults to 0.
/// </summary>
internal sealed record XlsxCell(object? Value = null, string? Formula = null, int Style = 0);
internal sealed class XlsxSheet(string name, bool hidden = false){
 /// <summary>
 /// Unless set, AutoFilterRow is 3, grid lines are off and FreezeRows is 0.
 /// </summary>
 public string Name{get;}=name; public bool Hidden{get;}=hidden; public List<IReadOnlyList<XlsxCell>> Rows{get;}=new(); public Dictionary<int,double> ColumnWidths{get;}=new(); public HashSet<int> HiddenColumns{get;}=new(); public Dictionary<int,double> RowHeights{get;}=new(); public List<string> MergeRanges{get;}=new(); public string? MergeRange{get;set;} public int FreezeRows{get;set;} public int AutoFilterRow{get;set;}=3; public bool ShowGridLines{get;set;}}

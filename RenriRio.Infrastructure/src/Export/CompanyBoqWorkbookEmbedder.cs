/*
 * Holds the counters from a company BOQ workbook reconciliation and turns company rate formulas
 * into decimals. Evaluate rewrites a formula in stages. Sheet-qualified references become values
 * from the qualified callback. IFERROR and rounding calls become literals by evaluating their
 * arguments recursively. Bare names become values from the named callback, and percentages become
 * divisions. The remaining text is then compiled by QsFormula and evaluated with the cell
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using RenriRio.Core.Analysis;
namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Summary puts every counter into one key=value line that ends with a full stop.
/// </summary>
internal sealed record CompanyBoqEmbeddingResult(int SourceWorkbooks, int RelevantSourceWorksheets, int CopiedBoqTabs, int ExpectedRateLinks, int WrittenRateLinks, int MissingLinks, int BrokenTargets, int WrongDisciplineLinks, int UnexpectedExternalLinks, int PermanentSheetsPreserved, int OldProjectTabsDetected, int OldProjectTabsRemoved, int OldSummaryRowsRemoved, int NewSummaryRowsCreated, int SummaryFormulasRebuilt, int RemovedExternalRateLinks, int DeletedSheetReferences, int RefErrors, int BreakdownRowsOutsidePrintArea, int SummaryRowsOutsidePrintArea, int InvalidPageBreaks, int DuplicateTabs, IReadOnlyList<string> ExportedSheetNames) { public string Summary => $"Company BOQ reconciliation: source-workbooks={SourceWorkbooks}; relevant-sheets={RelevantSourceWorksheets}; copied-tabs={CopiedBoqTabs}; expected-links={ExpectedRateLinks}; written-links={WrittenRateLinks}; missing={MissingLinks}; broken-targets={BrokenTargets}; wrong-discipline={WrongDisciplineLinks}; external-links={UnexpectedExternalLinks}; permanent-tabs={PermanentSheetsPreserved}; old-tabs-detected={OldProjectTabsDetected}; old-tabs-removed={OldProjectTabsRemoved}; old-summary-rows={OldSummaryRowsRemoved}; new-summary-rows={NewSummaryRowsCreated}; summary-formulas={SummaryFormulasRebuilt}; removed-external-rate-links={RemovedExternalRateLinks}; deleted-sheet-references={DeletedSheetReferences}; ref-errors={RefErrors}; breakdown-outside-print={BreakdownRowsOutsidePrintArea}; summary-outside-print={SummaryRowsOutsidePrintArea}; invalid-page-breaks={InvalidPageBreaks}; duplicate-tabs={DuplicateTabs}."; }
internal static class CompanyFormulaEvaluator
{
	public static decimal Evaluate(string formula, Func<string, decimal> cell, Func<string, string, decimal> qualified = null, Func<string, decimal> named = null)
	{
		formula = formula.TrimStart('=');
		if (formula.Contains('[', StringComparison.Ordinal))
			throw new InvalidDataException("External-workbook formula dependencies are not supported. Select a self-contained company sample.");
		// Doubled quotes in a quoted sheet name are unescaped, so 'Q1''s'!$B$2 asks qualified for
		// sheet Q1's, cell $B$2. Without a qualified callback, any such reference throws.
		formula = Regex.Replace(formula, @"(?:'(?<quoted>(?:[^']|'')+)'|(?<plain>[A-Za-z_][A-Za-z0-9_. ]*))!(?<cell>\$?[A-Z]{1,3}\$?\d+)", m => { if (qualified is null) throw new InvalidDataException("Cross-sheet company factor needs a verified dependency."); var sheet=m.Groups["quoted"].Success?m.Groups["quoted"].Value.Replace("''", "'", StringComparison.Ordinal):m.Groups["plain"].Value; return "(" + qualified(sheet,m.Groups["cell"].Value).ToString(CultureInfo.InvariantCulture) + ")"; });
		// Evaluate standard Excel functions through their real scalar arguments.
		var function = Regex.Match(formula, @"\b(IFERROR|ROUNDUP|ROUNDDOWN|ROUND)\s*\(", RegexOptions.IgnoreCase);
		// The regex finds the leftmost call, which is the outer one when calls are nested. Inner
		// calls are reduced when its arguments are evaluated recursively, so each pass replaces
		// one whole call with a literal.
		while (function.Success)
		{
			var start = function.Index + function.Length; var depth = 0; int comma = -1, close = -1;
			// Scans to the bracket that closes at depth zero. comma keeps the last top-level
			// comma, so the final argument is split from everything before it.
			for (int i = start; i < formula.Length; i++) { if (formula[i] == '(') depth++; else if (formula[i] == ')') { if (depth == 0) { close = i; break; } depth--; } else if (formula[i] == ',' && depth == 0) comma = i; }
			// A call with one argument, such as ROUND(A1), has no comma and is rejected.
			if (comma < 0 || close < 0) throw new InvalidDataException("Invalid company formula arguments.");
			string first = formula[start..comma], second = formula[(comma + 1)..close];
			decimal value;
			if (function.Groups[1].Value.Equals("IFERROR", StringComparison.OrdinalIgnoreCase))
			{
				// Only DivideByZeroException falls back to the second argument; any other failure
				// from the first argument propagates.
				try { value = Evaluate(first, cell, qualified, named); }
				catch (DivideByZeroException) { value = Evaluate(second, cell, qualified, named); }
			}
			else
			{
				value = Evaluate(first, cell, qualified, named);
				var precision = Evaluate(second, cell, qualified, named);
				if (precision != decimal.Truncate(precision) || precision is < -12 or > 12)
					throw new InvalidDataException("Invalid company rounding precision.");
				var multiplier = (decimal)Math.Pow(10d, (double)precision);
				var shifted = value * multiplier;
				// ROUND(2.345, 2) shifts to 234.5, rounds away from zero to 235 and gives 2.35.
				// ROUNDUP(-1.21, 1) shifts to -12.1, takes the ceiling of 12.1 as 13, restores the
				// sign and gives -1.3. ROUNDDOWN truncates toward zero and gives -1.2.
				value = function.Groups[1].Value.Equals("ROUNDUP", StringComparison.OrdinalIgnoreCase)
					? Math.Sign(shifted) * decimal.Ceiling(Math.Abs(shifted)) / multiplier
					: function.Groups[1].Value.Equals("ROUNDDOWN", StringComparison.OrdinalIgnoreCase)
						? decimal.Truncate(shifted) / multiplier
						: decimal.Round(shifted, 0, MidpointRounding.AwayFromZero) / multiplier;
			}
			// Brackets keep a negative result a single operand, as in 2*(-1.3).
			formula = formula[..function.Index] + "(" + value.ToString(CultureInfo.InvariantCulture) + ")" + formula[(close + 1)..];
			function = Regex.Match(formula, @"\b(IFERROR|ROUNDUP|ROUNDDOWN|ROUND)\s*\(", RegexOptions.IgnoreCase);
		}
		// Names kept as written are cell-like ones such as A1 or AB12, the column of a mixed
		// reference such as A in A$1, and anything followed by '(', such as a function name. The
		// lookbehind on $ leaves the column of $A$1 alone. rest is read from the formula before
		// replacement, which is the text m.Index points into.
		if (named is not null) formula = Regex.Replace(formula, @"(?<![\p{L}\p{N}_$\.])(?<name>[\p{L}_][\p{L}\p{N}_\.]*)(?![\p{L}\p{N}_\.])",m=>{ var name=m.Groups["name"].Value; var rest=formula[(m.Index+m.Length)..]; return Regex.IsMatch(name,"^[A-Za-z]{1,3}\\d+$")||(Regex.IsMatch(name,"^[A-Za-z]{1,3}$")&&Regex.IsMatch(rest,@"^\$\d+"))||rest.TrimStart().StartsWith('(')?name:"("+named(name).ToString(CultureInfo.InvariantCulture)+")";});
		// 15% becomes (15/100). A percentage whose digits follow an identifier, such as A15%, is
		// not rewritten.
		return QsFormula.Compile(Regex.Replace(formula, "(?<![A-Za-z0-9_$.])(\\d+(?:\\.\\d+)?)%", "($1/100)")).Evaluate(cell);
	}
}

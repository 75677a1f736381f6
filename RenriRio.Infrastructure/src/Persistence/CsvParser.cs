/*
 * Splits CSV text into rows of cells in one pass. Commas end cells and newlines end rows. A quote
 * at the start of a cell opens a quoted cell, in which a doubled quote yields one quote and commas
 * and newlines are literal.
 */
using System.Linq;
using System.Collections.Generic; 
namespace RenriRio.Infrastructure.Persistence;
public static class CsvParser
{
    public static IReadOnlyList<string[]> Parse(string content)
    {
        var rows = new List<string[]>(); var row = new List<string>(); var cell = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < content.Length; i++)
        {
            char c = content[i];
            if (quoted)
            {
                if (c == '"') { if (i + 1 < content.Length && content[i + 1] == '"') { cell.Append('"'); i++; } else quoted = false; }
                else cell.Append(c);
            }
            else switch (c)
            {
                // Carriage returns outside quotes are dropped, so CRLF and LF line endings parse
                // alike.
                case '\r': break;
                // A quote opens quoting only at the start of a cell. A quote mid-cell is kept as a
                // literal character.
                case '"' when cell.Length == 0: quoted = true; break;
                case ',': row.Add(cell.ToString()); cell.Clear(); break;
                // Rows whose cells are all empty are discarded, for example a blank line or ",,".
                case '\n': row.Add(cell.ToString()); cell.Clear(); if (row.Any(v => v.Length > 0)) rows.Add(row.ToArray()); row.Clear(); break;
                default: cell.Append(c); break;
            }
        }
        // Keeps a final row that has no trailing newline. This row skips the all-empty check used
        // for other rows.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row.ToArray()); }
        return rows;
    }
}

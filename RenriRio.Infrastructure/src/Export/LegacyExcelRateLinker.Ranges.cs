using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

namespace RenriRio.Infrastructure.Export;

// Wires a rebuilt legacy .xls copy to its companion rate workbook.
internal static partial class LegacyExcelRateLinker
{
    // A job's links grouped by column and cut into runs of consecutive
    // source rows, each run holding at most 512 links.
    internal static IEnumerable<LegacyExcelRateLinker.Patch[]> ContiguousRuns(
        IEnumerable<LegacyExcelRateLinker.Patch> patches)
    {
        foreach (var columnGroup in patches.GroupBy(p => p.Column))
        {
            var run = new List<LegacyExcelRateLinker.Patch>();
            foreach (var patch in columnGroup.OrderBy(p => p.Source.SourceRow))
            {
                // A run closes on a gap in source rows or at 512 links, so rows 3,4,5,9 give runs
                // [3,4,5] and [9].
                if (run.Count > 0
                    && (patch.Source.SourceRow != run[^1].Source.SourceRow + 1
                        || run.Count >= 512))
                {
                    // ToArray copies the run before Clear, so a yielded array is never emptied by
                    // the reuse of this list.
                    yield return run.ToArray();
                    run.Clear();
                }
                run.Add(patch);
            }
            // Flushes the last run of each column; a column group is never empty, so this always
            // yields at least one run.
            if (run.Count > 0)
            {
                yield return run.ToArray();
            }
        }
    }

    // One Excel range value; on a 2-D reference the first column is taken.
    private static object RangeValue(object value, int row)
    {
        if (value is not System.Array array)
        {
            return value;
        }

        // The row offset is added to the array's own lower bound, because Excel range arrays are
        // usually 1-based; with a lower bound of 1, row 0 reads element [1, 1].
        return array.GetValue(row + array.GetLowerBound(0), array.GetLowerBound(1))!;
    }

    // Removes a Mark-of-the-Web from a copy the pipeline generated, so the
    // copy does not open in Protected View.
    private static void RemoveGeneratedCopyZoneIdentifier(string copy)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // The mark lives in the alternate data stream named Zone.Identifier, so deleting that
        // stream leaves the file's contents untouched.
        var zoneStreamPath = copy + ":Zone.Identifier";
        try
        {
            File.Delete(zoneStreamPath);
        }
        catch (FileNotFoundException)
        {
            // No stream: normal for the generated copy.
        }
        catch (DirectoryNotFoundException)
        {
            // No stream.
        }
    }
}

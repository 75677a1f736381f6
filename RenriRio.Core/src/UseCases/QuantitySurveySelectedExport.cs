using System.Collections.Generic;
using System.Linq;

namespace RenriRio.Core.UseCases;

/// <summary>
/// Pure data transformation for selected-position exports. The caller supplies
/// source-package/item identity; this module deliberately knows nothing about UI.
/// </summary>
public static class QuantitySurveySelectedExport
{
    /// <summary>Project source packages to only selected rows, preserving provenance and package metadata.</summary>
    public static IReadOnlyList<QuantitySurveyPackage> Create(IEnumerable<QuantitySurveyPackage> packages, IReadOnlySet<QsItemKey> selection)
        => packages.Select(p => p with { Rows = p.Rows.Where(r => selection.Contains(new QsItemKey(p.Id, r.Id))).ToArray() })
            .Where(p => p.Rows.Count > 0)
            .ToArray();
}

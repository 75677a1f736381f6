using System.Windows;
using System.Windows.Controls;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Wpf;

// Members the workspace pieces call that stood in no piece.
public sealed partial class ComplexBreakdownWorkspaceControl
{
    /// <summary>Distinct source files (case-insensitive) behind a package's items.</summary>
    private static int SourceFileCount(IEnumerable<BoqItem> items) =>
        items.Select(item => item.SourceFile).Where(file => file.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count();

    /// <summary>The family with its items swapped for the same-id items of another set (a detached copy or the live rows).</summary>
    private static TenderFamilyGroup Rebind(TenderFamilyGroup family, IReadOnlyDictionary<Guid, BoqItem> items) =>
        family with { Items = family.Items.Select(item => items[item.Id]).ToArray() };
}

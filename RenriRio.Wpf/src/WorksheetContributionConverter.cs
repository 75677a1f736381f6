using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace RenriRio.Wpf;

/// <summary>
/// Converts contribution sets to readable engineering totals.
/// </summary>
/// <remarks>
/// Direct BoQ lines are reported as "BoQ minus attributed work items" to
/// avoid presenting overlapping direct/build-up figures as two actual costs.
/// </remarks>
internal sealed class WorksheetContributionConverter : IMultiValueConverter
{
    private readonly string _contribution;

    public WorksheetContributionConverter(string contribution) => _contribution = contribution;

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Values that are not boxed decimals, such as unset bindings, are dropped here, so an
        // empty or null input yields 0.00 rather than an error.
        var amounts = values.OfType<decimal>().ToArray();
        // For the direct key the first amount is the BoQ line and the rest are attributed items,
        // so 1000 with 250 and 150 shows 600.00; every other key adds them all up.
        var value = _contribution == "$otherDirect" && amounts.Length > 0
            ? amounts[0] - amounts.Skip(1).Sum()
            : amounts.Sum();
        // Formatting with the supplied culture keeps the separators consistent with the rest of
        // the bound view.
        return value.ToString("N2", culture);
    }

    /// <summary>
    /// Totals are display-only, so converting back is refused and the exception carries the
    /// contribution key.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException(_contribution);
}

/*
 * Keeps a fixed list of five supported project currencies and maps any input code onto it, falling
 * back to EGP.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenriRio.Core.UseCases;

public static class ProjectCurrencyCatalog
{
    public static string Normalize(string value)
    {
        // Matching ignores case, so "usd" returns "USD", while a null, empty or unlisted code such
        // as "EUR" returns EGP.
        if (!Supported.Any(currency => currency.Code.Equals(value, StringComparison.OrdinalIgnoreCase)))
        {
            return "EGP";
        }

        return value.ToUpperInvariant();
    }

    public static IReadOnlyList<ProjectCurrencyInfo> Supported { get; } =
    [
        new("EGP", "Egyptian Pound", "Egypt"),
        new("SAR", "Saudi Riyal", "Saudi Arabia"),
        new("AED", "UAE Dirham", "United Arab Emirates"),
        new("KWD", "Kuwaiti Dinar", "Kuwait"),
        new("USD", "US Dollar", "United States")
    ];
}

using System.Globalization;
using System.Runtime.CompilerServices;
using RenriRio.Core.Procurement;
using RenriRio.Wpf;
using Xunit;

namespace RenriRio.Tests;

public sealed class AppResourcesTests
{
    [WindowsFact]
    public void Every_procurement_market_has_a_flag_for_the_vendor_rows()
    {
        // The WPF application class registers the pack:// scheme the flags are loaded through.
        RuntimeHelpers.RunClassConstructor(typeof(App).BaseType!.TypeHandle);
        var converter = new QuotationCountryImageConverter();
        foreach (var market in ProcurementMarkets.All)
            Assert.NotNull(converter.Convert(market.Iso, typeof(object), null!, CultureInfo.InvariantCulture));
    }
}

/*
 * Forwards dropped inputs and the token to DropSourceDiscovery's scan unchanged.
 */
namespace RenriRio.Infrastructure.Packaging;

using RenriRio.Core.Domain;

public static class QuantitySurveyInput
{
    public static Task<PackageScanResult> ScanAsync(IReadOnlyList<string> inputs, CancellationToken token) =>
        DropSourceDiscovery.ScanAsync(inputs, token);
}

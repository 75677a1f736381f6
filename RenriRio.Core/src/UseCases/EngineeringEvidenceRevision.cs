using System.Security.Cryptography;
using System.Text;
using RenriRio.Core.Domain;
namespace RenriRio.Core.UseCases;

/// <summary>Binds each certified page to both its drawing and exact page-scale revision.</summary>
public static class EngineeringEvidenceRevision
{
    /// <summary>Fingerprints every distinct evidenced page without varying by evidence row order.</summary>
    public static string ScaleFingerprint(string documentFingerprint, IEnumerable<int> pages, IEnumerable<EngineeringScaleCalibration> calibrations)
    {
        // Pages are de-duplicated and sorted so the hash does not depend on evidence order or
        // repeats.
        IEnumerable<string> parts = pages.Distinct().Order().Select(page =>
        {
            // The last matching calibration wins, so a later recalibration of a page changes the
            // fingerprint.
            EngineeringScaleCalibration? latest = calibrations.LastOrDefault(value => value.DocumentFingerprint == documentFingerprint && value.Page == page);
            // Round-trip formatting with invariant culture keeps the scale text identical across
            // machines; an uncalibrated page hashes as "native".
            string scale = latest is null ? "native" : (latest.ReferenceMetres / latest.ReferenceDrawingLength).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            return $"{page}:{scale}";
        });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(documentFingerprint + "|" + string.Join("|", parts))));
    }
}

/*
 * Holds the checks shared by the drawing providers: fingerprinting a file within its request
 * limits, looking up an engineer scale calibration, and filtering by layer.
 */
using System.IO;
using System.Security.Cryptography;
using RenriRio.Core.Domain;
namespace RenriRio.Infrastructure.Engineering;
internal static class EngineeringDrawingSafety
{
 /// <summary>
 /// Size and limit checks run before any bytes are hashed, so every read that fingerprints rejects
 /// oversized files and non-positive entity or page limits. The result is the SHA-256 digest as
 /// hex.
 /// </summary>
 public static async Task<string> FingerprintAsync(EngineeringDrawingReadRequest request,CancellationToken token){var file=new FileInfo(request.FilePath);if(!file.Exists)throw new FileNotFoundException("The linked drawing is unavailable.",request.FilePath);if(file.Length>request.MaximumBytes)throw new InvalidDataException("Drawing exceeds the configured safe size limit. Select a smaller discipline drawing.");if(request.MaximumEntities<=0||request.MaximumPages<=0)throw new ArgumentOutOfRangeException(nameof(request));await using var stream=new FileStream(file.FullName,FileMode.Open,FileAccess.Read,FileShare.Read,64*1024,true);return Convert.ToHexString(await SHA256.HashDataAsync(stream,token));}
 /// <summary>
 /// Only finite, positive references with a named engineer count, and the last match in the list
 /// wins. For example, 5 m over 250 drawing units gives 0.02 m per unit, at confidence 1.
 /// </summary>
 public static EngineeringDrawingScale PdfScale(string fingerprint,int page,IReadOnlyList<EngineeringScaleCalibration>? calibrations)
 {var calibration=calibrations?.LastOrDefault(value=>value.DocumentFingerprint==fingerprint&&value.Page==page&&double.IsFinite(value.ReferenceDrawingLength)&&value.ReferenceDrawingLength>0&&double.IsFinite(value.ReferenceMetres)&&value.ReferenceMetres>0&&value.Engineer.Length>0);return calibration is not null?new(calibration.ReferenceMetres/calibration.ReferenceDrawingLength,true,1,$"Reference calibrated by {calibration.Engineer} on {calibration.ApprovedAtUtc:O} for this document revision and page."):new(null,false,0,"Physical scale is not validated. Text and drawing coordinates alone do not establish metres.");}
 /// <summary>
 /// A null or empty layer list admits every layer. Otherwise matching ignores case.
 /// </summary>
 public static bool HasLayer(EngineeringDrawingReadRequest request,string layer){return request.Layers is not {Count:>0}||request.Layers.Contains(layer,StringComparer.OrdinalIgnoreCase);}
}

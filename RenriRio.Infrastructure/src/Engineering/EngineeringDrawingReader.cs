/*
 * Chooses the first provider whose Supports accepts the file extension, optionally only the
 * raster-OCR provider, and delegates the read to it. After a successful read it hashes the file
 * again, so content that changed mid-extraction yields a failure instead of a mixed snapshot.
 */
using System.IO;
using RenriRio.Core.Domain;
using CoreAbstractions=RenriRio.Core.Abstractions;

namespace RenriRio.Infrastructure.Engineering;
public sealed class EngineeringDrawingReader
{
 private readonly IReadOnlyList<CoreAbstractions.IEngineeringDrawingProvider> _providers;
 /// <summary>
 /// With no providers given, this default order decides ties, because the first match wins.
 /// </summary>
 public EngineeringDrawingReader(IEnumerable<CoreAbstractions.IEngineeringDrawingProvider>? providers=null){_providers=providers?.ToArray()??[new DwgEngineeringProvider(),new DxfEngineeringProvider(),new VectorPdfEngineeringProvider(),new RasterPdfEngineeringProvider()];}
 /// <summary>
 /// Path.GetExtension keeps the dot, e.g. ".dxf".
 /// </summary>
 public async Task<EngineeringDrawingSnapshot> ReadAsync(EngineeringDrawingReadRequest request,bool useRasterOcr=false,CancellationToken cancellationToken=default)
 {var provider=_providers.FirstOrDefault(candidate=>candidate.Supports(Path.GetExtension(request.FilePath))&&(!useRasterOcr||candidate is RasterPdfEngineeringProvider));if(provider is null)return EngineeringDrawingSnapshot.Failure(request.FilePath,"Unsupported","No drawing provider supports this document format.");var result=await provider.ReadAsync(request,cancellationToken);if(result.Succeeded&&result.ContentFingerprint!=await EngineeringDrawingSafety.FingerprintAsync(request,cancellationToken))return EngineeringDrawingSnapshot.Failure(request.FilePath,provider.Name,"The drawing changed during extraction. Retry against the saved revision.");return result;}
}

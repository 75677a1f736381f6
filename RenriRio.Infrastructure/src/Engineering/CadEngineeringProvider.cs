/*
 * Reads a DWG or DXF drawing through ACadSharp into an engineering snapshot of paths, labels,
 * symbols and dimensions in model space. ReadAsync fingerprints the file first, then runs the
 * synchronous Read on a worker thread, and turns any exception other than cancellation into a
 * failure snapshot. Read walks model-space entities recursively, exploding block inserts. One
 * inspected counter and one complete flag are shared across that recursion, so any limit or
 * unsupported shape anywhere marks the whole snapshot partial. Scale comes from INSUNITS, but a
 * validated calibration for this fingerprint and page 0 replaces it, as does the unvalidated
 * calibration result when the units are unknown.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using RenriRio.Core.Domain;
using CoreAbstractions=RenriRio.Core.Abstractions;
namespace RenriRio.Infrastructure.Engineering;
/// <summary>Defensive CAD layout reader. Path vertices and curves are measured in drawing units; scale comes from the drawing's INSUNITS or from an engineer calibration for this revision.</summary>
public abstract class CadEngineeringProvider:CoreAbstractions.IEngineeringDrawingProvider
{
 /// <summary>
 /// Read asks Supports(".dwg") to choose between the DWG and DXF readers, so a subclass's answer
 /// for that extension decides how every file it handles is parsed.
 /// </summary>
 public abstract string Name{get;} public abstract bool Supports(string extension);
 public async Task<EngineeringDrawingSnapshot> ReadAsync(EngineeringDrawingReadRequest request,CancellationToken cancellationToken=default)
 {
  // The fingerprint step rejects missing, oversized or badly limited requests before any parsing.
  // The same hash is then passed on so calibrations and the snapshot refer to this exact content.
  try{string fingerprint=await EngineeringDrawingSafety.FingerprintAsync(request,cancellationToken);return await Task.Run(()=>Read(request,fingerprint,cancellationToken),cancellationToken);}
  catch(Exception exception) when(exception is not OperationCanceledException){return EngineeringDrawingSnapshot.Failure(request.FilePath,Name,exception.Message);}
 }
 private EngineeringDrawingSnapshot Read(EngineeringDrawingReadRequest request,string fingerprint,CancellationToken token)
 {
  // The notification handler also checks cancellation while the parser runs, and it stops
  // recording notifications once the list holds 30 entries.
  var diagnostics=new List<string>();using ICadReader reader=Supports(".dwg")?new DwgReader(request.FilePath,null):new DxfReader(request.FilePath,null);reader.OnNotification+=(_,notification)=>{token.ThrowIfCancellationRequested();if(diagnostics.Count<30)diagnostics.Add($"{notification.NotificationType}: {notification.Message}");};
  var document=reader.Read();token.ThrowIfCancellationRequested();var paths=new List<EngineeringDrawingPath>();var labels=new List<EngineeringDrawingLabel>();var symbols=new List<EngineeringDrawingSymbol>();var dimensions=new List<EngineeringDrawingDimension>();int inspected=0;bool complete=true;
  // Top-level ids are hex handles, and exploded children append "/n", e.g. "1A/2/1". An entity on
  // layer "0" inside a block takes the insert's layer.
  void Walk(Entity entity,string id,int depth,string inheritedLayer)
  {
   // The counter rises before the visibility check, so invisible entities still count toward
   // MaximumEntities. Nesting deeper than 8 stops that branch and marks the snapshot partial.
   token.ThrowIfCancellationRequested();if(++inspected>request.MaximumEntities||depth>8){complete=false;return;}if(entity.IsInvisible)return;string layer=entity.Layer?.Name??"0";if(layer=="0"&&inheritedLayer.Length>0)layer=inheritedLayer;
   if(entity is Insert insert)
   {
    if(EngineeringDrawingSafety.HasLayer(request,layer))
    {
     // Only a 1x1 insert becomes a symbol. When attribute tags repeat, the last value wins.
     if(insert.RowCount==1&&insert.ColumnCount==1)symbols.Add(new EngineeringDrawingSymbol(id,0,layer,insert.Block.Name,Point(insert.InsertPoint),insert.Attributes.GroupBy(attribute=>attribute.Tag).ToDictionary(group=>group.Key,group=>group.Last().Value)));
     else{complete=false;diagnostics.Add("Array insert "+id+" requires review of row/column placement; it was not counted as one device.");}
    }
    // Children are walked even when the insert's own layer is filtered out, so block contents on
    // allowed layers are still measured.
    int child=0;foreach(Entity exploded in insert.Explode()){if(inspected>=request.MaximumEntities){complete=false;break;}Walk(exploded,$"{id}/{++child}",depth+1,layer);}
    return;
   }
   if(!EngineeringDrawingSafety.HasLayer(request,layer))return;
   if(entity is Line line){paths.Add(new EngineeringDrawingPath(id,0,layer,[Segment(Point(line.StartPoint),Point(line.EndPoint))],false));return;}
   // Only polylines whose normal is +Z are measured, with the elevation used as Z. An open
   // polyline of n vertices yields n-1 segments, and a closed one adds the wrap segment. A bulge b
   // turns chord c into the arc length c(1+b²)/b·atan(b): for b=1 and c=2 this is π, a semicircle
   // of radius 1.
   if(entity is LwPolyline polyline)
   {if(Math.Abs(polyline.Normal.X)>1e-8||Math.Abs(polyline.Normal.Y)>1e-8||polyline.Normal.Z<0){complete=false;diagnostics.Add("Non-planar polyline "+id+" requires review.");return;}var vertices=polyline.Vertices.ToArray();var segments=new List<EngineeringDrawingSegment>();for(int i=0;i<vertices.Length-(polyline.IsClosed?0:1);i++){var a=vertices[i];var b=vertices[(i+1)%vertices.Length];var s=Segment(new EngineeringPoint(a.Location.X,a.Location.Y,polyline.Elevation),new EngineeringPoint(b.Location.X,b.Location.Y,polyline.Elevation));double bulge=Math.Abs(a.Bulge);if(bulge>1e-10)s=s with{DrawingLength=s.DrawingLength*(1+bulge*bulge)/bulge*Math.Atan(bulge),Curved=true};segments.Add(s);}paths.Add(new EngineeringDrawingPath(id,0,layer,segments,polyline.IsClosed));return;}
   // These segments are all straight 3D chords. No normal check or curve handling is applied here.
   if(entity is Polyline3D legacyPolyline){var vertices=legacyPolyline.Vertices.Select(vertex=>Point(vertex.Location)).ToArray();var segments=new List<EngineeringDrawingSegment>();for(int i=0;i<vertices.Length-(legacyPolyline.IsClosed?0:1);i++)segments.Add(Segment(vertices[i],vertices[(i+1)%vertices.Length]));paths.Add(new EngineeringDrawingPath(id,0,layer,segments,legacyPolyline.IsClosed));return;}
   // The sweep runs counter-clockwise from start to end in radians, wrapping negatives. For start
   // 5.5 and end 0.5, the sweep is -5+2π≈1.283, and the length is Radius times that. Arcs with a
   // tilted or flipped normal are skipped and mark the snapshot partial.
   if(entity is Arc arc){if(Math.Abs(arc.Normal.X)>1e-8||Math.Abs(arc.Normal.Y)>1e-8||arc.Normal.Z<0){complete=false;return;}double sweep=arc.EndAngle-arc.StartAngle;if(sweep<0)sweep+=2*Math.PI;var a=new EngineeringPoint(arc.Center.X+arc.Radius*Math.Cos(arc.StartAngle),arc.Center.Y+arc.Radius*Math.Sin(arc.StartAngle),arc.Center.Z);var b=new EngineeringPoint(arc.Center.X+arc.Radius*Math.Cos(arc.EndAngle),arc.Center.Y+arc.Radius*Math.Sin(arc.EndAngle),arc.Center.Z);paths.Add(new EngineeringDrawingPath(id,0,layer,[new EngineeringDrawingSegment(a,b,arc.Radius*sweep,true)],false));return;}
   // Dimensions keep the measured value and any override text. A legacy 2D polyline adds no path
   // and marks the snapshot partial. Entity types not matched here are ignored.
   if(entity is TextEntity text){labels.Add(new EngineeringDrawingLabel(id,0,layer,text.Value,Point(text.InsertPoint),false));return;}if(entity is MText mtext){labels.Add(new EngineeringDrawingLabel(id,0,layer,mtext.PlainText,Point(mtext.InsertPoint),false));return;}if(entity is Dimension dimension){dimensions.Add(new EngineeringDrawingDimension(id,0,layer,dimension.Measurement,dimension.Text??"",Point(dimension.TextMiddlePoint)));return;}if(entity is Polyline2D){complete=false;diagnostics.Add("Legacy 2D polyline "+id+" requires conversion or engineer review; it was not silently measured as a straight route.");}
  }
  // The limit is checked again before each top-level entity, because Walk may have used the
  // remaining budget inside blocks.
  foreach(Entity entity in document.ModelSpace.Entities){if(inspected>=request.MaximumEntities){complete=false;break;}Walk(entity,entity.Handle.ToString("X"),0,"");}
  // Any parser notification containing "Warning" or "Error" makes the snapshot partial. INSUNITS
  // maps to metres per drawing unit, so millimetres give 0.001 and 2500 units measure 2.5 m, at
  // confidence 0.98. The partial-snapshot note is added whenever complete is false, whatever the
  // cause.
  if(diagnostics.Any(message=>message.Contains("Warning",StringComparison.OrdinalIgnoreCase)||message.Contains("Error",StringComparison.OrdinalIgnoreCase)))complete=false;double? scalePerUnit=document.Header.InsUnits switch{ACadSharp.Types.Units.UnitsType.Inches=>0.0254,ACadSharp.Types.Units.UnitsType.Feet=>.3048,ACadSharp.Types.Units.UnitsType.Millimeters=>.001,ACadSharp.Types.Units.UnitsType.Centimeters=>.01,ACadSharp.Types.Units.UnitsType.Meters=>1,ACadSharp.Types.Units.UnitsType.Kilometers=>1000,ACadSharp.Types.Units.UnitsType.Decimeters=>.1,_=>null};var scale=new EngineeringDrawingScale(scalePerUnit,scalePerUnit.HasValue,scalePerUnit.HasValue?.98:0,scalePerUnit.HasValue?$"CAD INSUNITS={document.Header.InsUnits}; model-space coordinates.":$"CAD units '{document.Header.InsUnits}' require engineer calibration.");var pdfScale=EngineeringDrawingSafety.PdfScale(fingerprint,0,request.Calibrations);if(pdfScale.Validated||!scalePerUnit.HasValue)scale=pdfScale with{Evidence="Engineer CAD scale: "+pdfScale.Evidence};if(!complete)diagnostics.Add("Entity/depth limit reached; quantities from this partial snapshot require review.");return new EngineeringDrawingSnapshot(request.FilePath,fingerprint,Name,true,complete,[new EngineeringDrawingPage(0,"Model space",document.Header.InsUnits.ToString(),scale,Point(document.Header.ModelSpaceExtMin),Point(document.Header.ModelSpaceExtMax))],paths,labels,symbols,dimensions,diagnostics);
 }
 /// <summary>
 /// Segment uses the straight 3D Euclidean distance and is never marked curved.
 /// </summary>
 private static EngineeringPoint Point(CSMath.XYZ value)=>new(value.X,value.Y,value.Z);private static EngineeringDrawingSegment Segment(EngineeringPoint a,EngineeringPoint b)=>new(a,b,Math.Sqrt(Math.Pow(b.X-a.X,2)+Math.Pow(b.Y-a.Y,2)+Math.Pow(b.Z-a.Z,2)),false);
}

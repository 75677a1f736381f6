/*
 * Supplies the easing curves and geometry for a quick-drop animation: eased progress, a curved
 * path between two points, bounds built around a center, a time-based entry scale and pixel/DIP
 * conversion. Progress inputs are clamped to 0..1 before use.
 */
namespace RenriRio.LocalBridge;
public readonly record struct MotionPoint(double X, double Y);
public readonly record struct MotionBounds(double X, double Y, double Width, double Height)
{ public MotionPoint Center => new(X+Width/2, Y+Height/2); public double Aspect => Width/Height; }

public static class QuickDropMotionGeometry
{
    public const double EntryMilliseconds = 425, ReturnMilliseconds = 350, ReducedMilliseconds = 40;
    public static double Clamp(double p) => Math.Clamp(p, 0, 1);
    /// <summary>
    /// Smoothstep has zero slope at both ends; p=0.5 gives 0.25*(3-1)=0.5.
    /// </summary>
    public static double Smooth(double p) { p = Clamp(p); return p*p*(3-2*p); }
    public static double Accelerate(double p) { p=Clamp(p); return .14*p+.86*p*p*p*p; }
    /// <summary>
    /// Quadratic Bézier whose control point is 68% of the way from a.X to b.X and 34 below the
    /// smaller Y, so the path bows toward lower Y. p=0 returns a, and p=1 returns b.
    /// </summary>
    public static MotionPoint Curve(MotionPoint a, MotionPoint b, double p)
    { p=Clamp(p); var c=new MotionPoint(a.X+(b.X-a.X)*.68,Math.Min(a.Y,b.Y)-34);
      return new((1-p)*(1-p)*a.X+2*(1-p)*p*c.X+p*p*b.X,(1-p)*(1-p)*a.Y+2*(1-p)*p*c.Y+p*p*b.Y); }
    public static MotionBounds At(MotionPoint center,double width,double aspect)=>new(
        center.X-width/2,center.Y-width/aspect/2,width,width/aspect);
    /// <summary>
    /// For 0–150 ms, the scale moves from 1 to handoffScale along Accelerate. After that it eases
    /// down; at 345 ms, Smooth(1)=1 leaves handoffScale*0.05.
    /// </summary>
    public static double EntryScale(double ms,double handoffScale)=>ms<=150?1+(handoffScale-1)*Accelerate(ms/150)
        :handoffScale*(1-.95*Smooth((ms-150)/195));
    /// <summary>
    /// At 144 dpi the factor is 1.5, so 150 px becomes 100 DIPs.
    /// </summary>
    public static MotionPoint PixelsToDips(MotionPoint p,double dpi)=>new(p.X/(dpi/96),p.Y/(dpi/96));
    public static MotionPoint DipsToPixels(MotionPoint p,double dpi)=>new(p.X*(dpi/96),p.Y*(dpi/96));
}

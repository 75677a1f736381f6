namespace RenriRio.Core.Domain;

/// <summary>One recognised word of a page with the reader's confidence and its position.</summary>
public sealed record DocumentWord(string Text, decimal Confidence, DocumentBoundingBox Bounds);

/// <summary>A page rectangle in page units, measured from the top-left corner.</summary>
public sealed record DocumentBoundingBox(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;
    public double Bottom => Top + Height;
    public double CenterX => Left + Width / 2;
    public double CenterY => Top + Height / 2;
}

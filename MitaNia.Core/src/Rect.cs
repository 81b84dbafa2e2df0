namespace MitaNia.Core;

/// <summary>An axis-aligned rectangle from its low corner (X, Y) and its size.</summary>
public readonly record struct Rect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
}

namespace VaultPDF.Models;

/// <summary>
/// A box in page fractions (0–1) with a top-left origin, so it stays on the same content at any
/// zoom or render DPI.
/// </summary>
public readonly record struct NormalizedRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;

    /// <summary>Grows each side by dx / dy, kept inside the page.</summary>
    public NormalizedRect Expand(double dx, double dy)
    {
        double x = Math.Max(0, X - dx);
        double y = Math.Max(0, Y - dy);
        return new NormalizedRect(x, y, Math.Min(1, Right + dx) - x, Math.Min(1, Bottom + dy) - y);
    }

    /// <summary>True when the two boxes share some area; touching edges do not count.</summary>
    public bool Intersects(NormalizedRect other) =>
        X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;

    public NormalizedRect Union(NormalizedRect other)
    {
        double x = Math.Min(X, other.X);
        double y = Math.Min(Y, other.Y);
        return new NormalizedRect(x, y, Math.Max(Right, other.Right) - x, Math.Max(Bottom, other.Bottom) - y);
    }
}

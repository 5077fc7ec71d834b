namespace Wellavik.UI.Media;

/// <summary>Eine Farbe mit Deckkraft, je Kanal ein Byte.</summary>
public readonly record struct Color(byte A, byte R, byte G, byte B)
{
    /// <summary>Eine deckende Farbe aus Rot, Grün und Blau.</summary>
    public static Color FromRgb(byte r, byte g, byte b) => new(255, r, g, b);
}

/// <summary>Eine Größe in Einheiten.</summary>
public readonly record struct Size(double Width, double Height);

/// <summary>Ein Punkt in Einheiten.</summary>
public readonly record struct Point(double X, double Y);

/// <summary>Ein achsenparalleles Rechteck in Einheiten.</summary>
public readonly record struct Rect(double X, double Y, double Width, double Height)
{
    /// <summary>Die rechte Kante.</summary>
    public double Right => X + Width;

    /// <summary>Die untere Kante.</summary>
    public double Bottom => Y + Height;

    /// <summary>Ob der Punkt im Rechteck liegt; linke und obere Kante gehören dazu, rechte und untere nicht.</summary>
    public bool Contains(Point p) => p.X >= X && p.X < Right && p.Y >= Y && p.Y < Bottom;
}

namespace Wellavik.UI.Media;

/// <summary>Ein Bild aus vorgemultiplizierten 0xAARRGGBB-Pixeln, Zeile für Zeile von oben.</summary>
public sealed class BitmapSource
{
    /// <summary>Erzeugt das Bild; das Feld muss genau Breite mal Höhe Pixel halten.</summary>
    public BitmapSource(int pixelWidth, int pixelHeight, uint[] pixels)
    {
        if (pixelWidth < 0 || pixelHeight < 0 || pixels.Length != (long)pixelWidth * pixelHeight)
            throw new ArgumentException("Die Pixelzahl passt nicht zur Größe.", nameof(pixels));
        PixelWidth = pixelWidth;
        PixelHeight = pixelHeight;
        Pixels = pixels;
    }

    /// <summary>Die Breite in Pixeln.</summary>
    public int PixelWidth { get; }

    /// <summary>Die Höhe in Pixeln.</summary>
    public int PixelHeight { get; }

    /// <summary>Die Pixel, vorgemultipliziert als 0xAARRGGBB.</summary>
    public uint[] Pixels { get; }
}

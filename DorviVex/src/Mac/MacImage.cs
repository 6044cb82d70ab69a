/*
 * Decodes an image file into a dense RGB24 buffer with its width capped at 256 and its height kept
 * in proportion. Any exception or empty result yields null.
 */
using System;
using SkiaSharp;

namespace DorviVex.Mac;

/// <summary>
/// Decodage d images : largeur bornee a 256 px (hauteur proportionnelle), echantillonnage de qualite
/// moyenne, sortie RGB24 dense. <paramref name="path"/> = fichier image a decoder.
/// </summary>
public static class MacImage
{
    public static (int w, int h, byte[] rgb)? Load(string path)
    {
        try
        {
            using var decoded = SKBitmap.Decode(path);
            if (decoded is null || decoded.Width <= 0 || decoded.Height <= 0) return null;
            // Largeur bornee, hauteur proportionnelle
            var w = Math.Min(256, decoded.Width);
            // For 1024x768, w=256 and h=round(768*256/1024)=192; for 1000x1, 0.256 rounds to 0,
            // and Max lifts it to 1.
            var h = Math.Max(1, (int)Math.Round((double)decoded.Height * w / decoded.Width));
            using var bmp = decoded.Resize(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul),
                SKFilterQuality.Medium) ?? decoded.Copy(SKColorType.Rgba8888);
            if (bmp is null) return null;
            w = bmp.Width;
            h = bmp.Height;
            var px = bmp.Bytes; // RGBA8888
            var rgb = new byte[w * h * 3];
            // Alpha is dropped, and the loop stops at whichever buffer runs out first.
            for (int i = 0, j = 0; i + 3 < px.Length && j + 2 < rgb.Length; i += 4, j += 3)
            {
                rgb[j] = px[i];     // R
                rgb[j + 1] = px[i + 1]; // G
                rgb[j + 2] = px[i + 2]; // B
            }
            return (w, h, rgb);
        }
        catch { return null; }
    }
}

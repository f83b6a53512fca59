using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

/// <summary>A fresh folder a test, and the images the tests draw into it.</summary>
public class TestFolder : IDisposable
{
    /// <summary>
    /// A new GUID for each folder keeps tests that run in parallel out of each other's files.
    /// </summary>
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "photovideo-" + Guid.NewGuid().ToString("N"));

    public TestFolder()
    {
        Directory.CreateDirectory(Path);
    }

    public string File(string name)
    {
        return System.IO.Path.Combine(Path, name);
    }

    /// <summary>Saves a plain image of one colour with a darker band across its top.</summary>
    public string Image(string name, int width, int height, Color color, ImageFormat format)
    {
        using (var image = new Bitmap(width, height))
        using (Graphics g = Graphics.FromImage(image))
        {
            g.Clear(color);
            // The black band is a tenth of the height, so turned or scaled images show where their
            // top went.
            g.FillRectangle(Brushes.Black, 0, 0, width, height / 10);
            image.Save(File(name), format);
        }
        return File(name);
    }

    /// <summary>PNG bytes of an overlay: transparent but for one opaque colour in its top-left quarter.</summary>
    public static byte[] Overlay(int width, int height, Color color)
    {
        using (var image = new Bitmap(width, height))
        using (var stream = new MemoryStream())
        {
            using (Graphics g = Graphics.FromImage(image))
            {
                // A new Bitmap is 32-bit ARGB, so clearing to Transparent leaves alpha 0 outside
                // the square.
                g.Clear(Color.Transparent);
                g.FillRectangle(new SolidBrush(color), 0, 0, width / 2, height / 2);
            }
            image.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }
    }

    public void Dispose()
    {
        // Any failure to delete is ignored, so cleanup never fails a test.
        try { Directory.Delete(Path, true); }
        catch { }
    }
}

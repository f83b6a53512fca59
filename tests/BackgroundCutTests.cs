/*
 * These tests check the background cut on a drawn 400 x 300 image. Strokes are given as fractions
 * of the width and height. The tests check which pixels of the cut stay opaque, how undoing and
 * resetting strokes change the result, and how the preview colours each kind of stroke.
 */
using System.Drawing;
using PhotoPartyUpload.ImageProcessing.BackgroundCut;
using Xunit;

public class BackgroundCutTests
{
    // A dark disc on a light ground with a pale green square in its lower left, 400 x 300
    private static Bitmap DiscImage()
    {
        // The disc spans x 100 to 300 and y 50 to 250. The square spans x 10 to 90 and y 200 to
        // 280.
        var image = new Bitmap(400, 300);
        using (Graphics g = Graphics.FromImage(image))
        {
            g.Clear(Color.FromArgb(230, 230, 220));
            g.FillEllipse(new SolidBrush(Color.FromArgb(30, 40, 90)), 100, 50, 200, 200);
            g.FillRectangle(new SolidBrush(Color.FromArgb(180, 230, 180)), 10, 200, 80, 80);
        }
        return image;
    }

    private static BackgroundCutImageProcess WithStrokes(Bitmap image)
    {
        var process = new BackgroundCutImageProcess();
        process.SetImage(image);
        // The foreground stroke runs from (180, 150) to (220, 150) inside the disc. The background
        // stroke runs from (8, 6) along the top and down the right side to (392, 294). The left
        // and bottom edges get no stroke.
        process.StartSegment(0.45, 0.5, true);
        process.AddPoint(0.55, 0.5, true);
        process.StartSegment(0.02, 0.02, false);
        process.AddPoint(0.98, 0.02, false);
        process.AddPoint(0.98, 0.98, false);
        return process;
    }

    [Fact]
    public void CutKeepsTheDiscAndClearsTheGround()
    {
        using (Bitmap image = DiscImage())
        using (Bitmap cut = WithStrokes(image).StartBackgroundCut())
        {
            Assert.Equal(image.Size, cut.Size);
            // (180, 150) is where the foreground stroke starts. The pixel there must be opaque and
            // keep the disc's RGB, with alpha masked off by 0xFFFFFF.
            Color centre = cut.GetPixel(180, 150);
            Assert.True(centre.A > 0);
            Assert.Equal(Color.FromArgb(30, 40, 90).ToArgb() & 0xFFFFFF, centre.ToArgb() & 0xFFFFFF);
            Assert.Equal(0, cut.GetPixel(5, 5).A);
            Assert.Equal(0, cut.GetPixel(5, 290).A);
            Assert.Equal(0, cut.GetPixel(390, 290).A);
        }
    }

    [Fact]
    public void UndoneAndResetStrokesNoLongerSteerTheCut()
    {
        using (Bitmap image = DiscImage())
        {
            BackgroundCutImageProcess process = WithStrokes(image);
            // a foreground stroke on the square, then undone
            process.StartSegment(0.1, 0.8, true);
            process.AddPoint(0.15, 0.8, true);
            using (Bitmap cut = process.StartBackgroundCut())
            {
                Assert.True(cut.GetPixel(40, 240).A > 0);
            }
            // Called without an argument, this removes the foreground stroke on the square, as the
            // single remaining foreground segment shows.
            process.UndoLastSegment();
            Assert.Single(process.ForegroundSegments);
            using (Bitmap cut = process.StartBackgroundCut())
            {
                Assert.Equal(0, cut.GetPixel(40, 240).A);
            }

            // With no background stroke left, with strokes reset, and with no image set, the cut
            // is expected to give null.
            process.UndoLastSegment(false);
            Assert.Empty(process.BackgroundSegments);
            Assert.Null(process.StartBackgroundCut());

            process = WithStrokes(image);
            process.Reset();
            Assert.Null(process.StartBackgroundCut());
            Assert.Null(new BackgroundCutImageProcess().StartBackgroundCut());
        }
    }

    [Fact]
    public void PreviewDrawsTheStrokesOverTheImage()
    {
        using (Bitmap image = DiscImage())
        using (Bitmap preview = WithStrokes(image).DrawAllPointsOverCurrentImage())
        {
            Assert.Equal(image.Size, preview.Size);
            // foreground strokes blue, background strokes red, the rest the image
            Assert.Equal(Color.Blue.ToArgb(), preview.GetPixel(200, 150).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), preview.GetPixel(200, 6).ToArgb());
            Assert.Equal(image.GetPixel(200, 100).ToArgb(), preview.GetPixel(200, 100).ToArgb());
        }
    }
}

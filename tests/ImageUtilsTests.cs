using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ImageMagick;
using ImageProcessing;
using Xunit;

public class ImageUtilsTests
{
    private static Bitmap Load(byte[] data)
    {
        return new Bitmap(new MemoryStream(data));
    }

    [Fact]
    public void LandscapeThumbnailGetsTheLandscapeOverlayFitsTheBoxAndIsCached()
    {
        using (var folder = new TestFolder())
        {
            string source = folder.Image("photo.jpg", 800, 400, Color.White, ImageFormat.Jpeg);
            byte[] portrait = TestFolder.Overlay(100, 100, Color.Lime);
            byte[] landscape = TestFolder.Overlay(100, 100, Color.Red);

            byte[] thumb = ImageUtils.GetImage(source, "event1", portrait, landscape, ImageResolution.MediumThumb);
            using (Bitmap image = Load(thumb))
            {
                Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
                Assert.Equal(new Size(240, 120), image.Size);
                Color corner = image.GetPixel(30, 30);
                Assert.True(corner.R > 200 && corner.G < 60, corner.ToString());
                Color free = image.GetPixel(200, 100);
                Assert.True(free.R > 200 && free.G > 200, free.ToString());
            }

            string cached = ImageUtils.GetImageFilename(source, "event1", portrait, landscape, ImageResolution.MediumThumb);
            File.WriteAllBytes(cached, new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, ImageUtils.GetImage(source, "event1", portrait, landscape, ImageResolution.MediumThumb));
        }
    }

    [Fact]
    public void ExifOrientationSixIsTurned()
    {
        using (var folder = new TestFolder())
        {
            string source = folder.Image("turned.jpg", 300, 200, Color.White, ImageFormat.Jpeg);
            using (var image = new MagickImage(source))
            {
                var profile = new ExifProfile();
                profile.SetValue(ImageMagick.ExifTag.Orientation, (ushort)6);
                image.SetProfile(profile);
                image.Orientation = OrientationType.RightTop; // Magick writes this over the profile's
                image.Write(source);
            }

            using (Bitmap thumb = Load(ImageUtils.GetImage(source, "event1", null, null, null)))
            {
                Assert.Equal(new Size(200, 300), thumb.Size);
                // the dark band along the top is turned to the right side
                Assert.True(thumb.GetPixel(195, 150).R < 60);
                Assert.True(thumb.GetPixel(5, 150).R > 200);
            }
        }
    }

    [Fact]
    public void MissingSourceThrowsImageDoesNotExists()
    {
        Assert.Throws<ImageDoesNotExistsException>(() =>
            ImageUtils.GetImage("/nonexistent/photo.jpg", "event1", null, null, ImageResolution.SmallThumb));
    }

    [Fact]
    public void GifWithOverlayKeepsFramesAndDelays()
    {
        using (var folder = new TestFolder())
        {
            var frames = new List<string>
            {
                folder.Image("1.png", 120, 80, Color.Red, ImageFormat.Png),
                folder.Image("2.png", 120, 80, Color.Green, ImageFormat.Png),
                folder.Image("3.png", 60, 40, Color.Blue, ImageFormat.Png)
            };
            string gif = folder.File("anim.gif");
            GifUtils.CreateGif(frames, 5, gif, new List<int> { 100, 300 });

            string overlaid = folder.File("overlaid.gif");
            using (var original = new Bitmap(gif))
            using (var overlay = new Bitmap(new MemoryStream(TestFolder.Overlay(120, 80, Color.Yellow))))
            {
                GifUtils.ApplyOverlayToGif(original, overlay, overlaid);
            }

            using (var images = new MagickImageCollection(overlaid))
            {
                Assert.Equal(3, images.Count);
                Assert.Equal(new uint[] { 10, 30, 20 }, new[] { images[0].AnimationDelay, images[1].AnimationDelay, images[2].AnimationDelay });
                Assert.Equal(120u, images[2].Width);
                Assert.Equal(0u, images[0].AnimationIterations);
            }
        }
    }

    [Fact]
    public void Image360ThumbnailCarriesRicohMetadataAnd3DIsCutToItsTopHalf()
    {
        using (var folder = new TestFolder())
        {
            string mono = folder.Image("pano.360.jpg", 800, 400, Color.White, ImageFormat.Jpeg);
            string stereo = folder.Image("pano.3603d.jpg", 800, 800, Color.White, ImageFormat.Jpeg);

            using (var thumb = new MagickImage(ImageUtils.GetImage(mono, "event1", null, null, ImageResolution.FullSizeThumb)))
            {
                Assert.Equal("RICOH", thumb.GetExifProfile().GetValue(ImageMagick.ExifTag.Make).Value);
                Assert.Equal("RICOH THETA S", thumb.GetExifProfile().GetValue(ImageMagick.ExifTag.Model).Value);
            }
            using (var thumb = new MagickImage(ImageUtils.GetImage(stereo, "event1", null, null, null)))
            {
                Assert.Equal(800u, thumb.Width);
                Assert.Equal(400u, thumb.Height);
            }
            using (var full = new MagickImage(ImageUtils.Get360Full3DImage(stereo, "event1")))
            {
                Assert.Equal(800u, full.Height);
                Assert.Equal("RICOH", full.GetExifProfile().GetValue(ImageMagick.ExifTag.Make).Value);
            }
        }
    }

    [Fact]
    public void PlayButtonsGiveAJpegOfTheInputSize()
    {
        byte[] input = ImageUtils.GetImage(new Bitmap(320, 200), null, ImageFormat.Png);
        foreach (Func<byte[], byte[]> addButton in new Func<byte[], byte[]>[] {
            ImageUtils.AddPlayButtonOverlay, ImageUtils.Add360PlayButtonOverlay, ImageUtils.AddGifPlayButtonOverlay })
        {
            using (Bitmap output = Load(addButton(input)))
            {
                Assert.Equal(ImageFormat.Jpeg.Guid, output.RawFormat.Guid);
                Assert.Equal(new Size(320, 200), output.Size);
            }
        }
    }
}

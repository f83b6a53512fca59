// Stand-in for OpenCvSharp 2.x (IplImage, Cv.Smooth, Cv.ReleaseImage, BitmapConverter), of which
// BackgroundCutImageProcess calls only these members; the served OpenCvSharp4 no longer has this API.
// The smoothing is real: it is handed on to Magick.NET.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ImageMagick;

namespace OpenCvSharp
{
    public enum SmoothType
    {
        Median,
        Gaussian
    }

    public class IplImage
    {
        internal MagickImage Image;

        internal IplImage(MagickImage image)
        {
            Image = image;
        }
    }

    public static class Cv
    {
        /// <summary>Median: param1 is the odd aperture size. Gaussian: param1 x param2 is the kernel (param2 0: square).</summary>
        public static void Smooth(IplImage src, IplImage dst, SmoothType smoothtype, int param1, int param2 = 0)
        {
            if (dst != src)
            {
                dst.Image.Dispose();
                dst.Image = (MagickImage)src.Image.Clone();
            }

            if (smoothtype == SmoothType.Median)
            {
                dst.Image.MedianFilter((uint)(param1 / 2));
            }
            else
            {
                int size = Math.Max(param1, param2);
                // OpenCV's sigma for a kernel of this size
                double sigma = 0.3 * ((size - 1) * 0.5 - 1) + 0.8;
                dst.Image.GaussianBlur(size / 2, sigma);
            }
        }

        public static void ReleaseImage(IplImage image)
        {
            image.Image.Dispose();
        }
    }
}

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        public static IplImage ToIplImage(Bitmap src)
        {
            using (var stream = new MemoryStream())
            {
                src.Save(stream, ImageFormat.Png);
                return new IplImage(new MagickImage(stream.ToArray()));
            }
        }

        public static Bitmap ToBitmap(IplImage src)
        {
            return new Bitmap(new MemoryStream(src.Image.ToByteArray(MagickFormat.Png)));
        }
    }
}

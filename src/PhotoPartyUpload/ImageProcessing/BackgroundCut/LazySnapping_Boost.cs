/*
 * Prepares stroke points and a 24-bit working image for BoostWrapper.LazySnapping_Boost and
 * returns the mask bitmap handed to it. SetImage and both point setters must be called before
 * RunMaxflow. Each setter replaces the previous points, skipping duplicates and any point with a
 * negative coordinate. RunMaxflow copies the points into unmanaged integer pairs, locks the image
 * and a new mask of the same size, and makes the wrapper call. It then unlocks both bitmaps and
 * frees the point buffers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Runtime.InteropServices;

namespace PhotoPartyUpload.ImageProcessing.BackgroundCut
{
    public class LazySnapping_Boost
    {
        System.Drawing.Bitmap _image;
        List<PointF> _forePts = new List<PointF>();
        List<PointF> _backPts = new List<PointF>();

        public LazySnapping_Boost()
        {
        }

        public void SetImage(Bitmap image)
        {
            _image = image;
        }

        public void SetForegroundPoints(List<PointF> pts)
        {
            _forePts.Clear();
            for (int i = 0; i < pts.Count; i++)
                if (!IsPointInVector(pts[i], _forePts))
                    _forePts.Add(pts[i]);
        }

        public void SetBackgroundPoints(List<PointF> pts)
        {
            _backPts.Clear();
            for (int i = 0; i < pts.Count; i++)
                if (!IsPointInVector(pts[i], _backPts))
                    _backPts.Add(pts[i]);
        }

        /// <summary>
        /// Returns true for negative points as well as exact repeats, so the setters skip both. The
        /// linear scan makes each setter quadratic in the number of points.
        /// </summary>
        private bool IsPointInVector(PointF pt, List<PointF> points) 
        {
            if (pt.X < 0 || pt.Y < 0) return true;
            for(int i = 0; i < points.Count; i++)
            {
                if( pt.X == points[i].X && pt.Y == points[i].Y)
                {
                    return true;
                }
            }
            return false;
        }

        public Bitmap RunMaxflow()
        {
            BoostWrapper.LazySnapping_Boost lsb = new BoostWrapper.LazySnapping_Boost();
            // Each point takes two ints, x then y, rounded to the nearest pixel. For example,
            // (160.4, 59.6) is stored as 160 and 60.
            IntPtr forePts = Marshal.AllocHGlobal(_forePts.Count * 2 * Marshal.SizeOf(typeof(int)));
            unsafe
            {
            int* pForePts = (int*)forePts.ToPointer();
            for (int i = 0; i < _forePts.Count; i++)
            {
                PointF pt = _forePts[i];
                pForePts[i * 2    ] = (int)Math.Round(pt.X);
                pForePts[i * 2 + 1] = (int)Math.Round(pt.Y);
            }
            }

            IntPtr backPts = Marshal.AllocHGlobal(_backPts.Count * 2 * Marshal.SizeOf(typeof(int)));
            unsafe
            {
            int* pBackPts = (int*)backPts.ToPointer();
            for (int i = 0; i < _backPts.Count; i++)
            {
                PointF pt = _backPts[i];
                pBackPts[i * 2    ] = (int)Math.Round(pt.X);
                pBackPts[i * 2 + 1] = (int)Math.Round(pt.Y);
            }            
            }

            Bitmap mask = new Bitmap(_image.Width, _image.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            System.Drawing.Imaging.BitmapData maskBits =  mask.LockBits(new System.Drawing.Rectangle(0, 0, mask.Width, mask.Height),
                  System.Drawing.Imaging.ImageLockMode.ReadWrite, mask.PixelFormat);

            // The image is locked with the mask's 24-bit RGB format, so the wrapper receives both
            // buffers in the same pixel layout, each with its own stride.
            System.Drawing.Imaging.BitmapData imageBits = _image.LockBits(new System.Drawing.Rectangle(0, 0, _image.Width, _image.Height),
                  System.Drawing.Imaging.ImageLockMode.ReadOnly, mask.PixelFormat);

            unsafe
            {
                lsb.runMaxflow((byte*)imageBits.Scan0.ToPointer(), imageBits.Width, imageBits.Height, imageBits.Stride, 
                  (int*)forePts.ToPointer(), _forePts.Count, 
                  (int*)backPts.ToPointer(), _backPts.Count, 
                  (byte*)maskBits.Scan0.ToPointer(), maskBits.Stride);
            }

            _image.UnlockBits(imageBits);
            mask.UnlockBits(maskBits);

            // The point buffers are freed only after the wrapper call returns.
            Marshal.FreeHGlobal(forePts);
            Marshal.FreeHGlobal(backPts);

            // The caller owns and disposes the returned mask.
            return mask;
        }
    }
}

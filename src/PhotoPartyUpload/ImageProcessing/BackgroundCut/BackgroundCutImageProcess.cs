/*
 * Turns user-drawn foreground and background strokes over a photo into a cut-out with a
 * transparent background. Strokes are kept as DrawnSegment objects in one list per side plus one
 * list in drawing order, and the undo methods keep these lists in step. SetImage must come first,
 * because it fixes the working scale and clears the strokes. StartBackgroundCut shrinks the photo
 * and passes the stroke points to LazySnapping_Boost to get a mask. It then smooths that mask at a
 * fixed 1200-pixel width with OpenCV, scales it back to full size and uses it as the alpha channel
 * of a new 32-bit copy of the photo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;

using OpenCvSharp;
using OpenCvSharp.Extensions;

namespace PhotoPartyUpload.ImageProcessing.BackgroundCut
{
    public class BackgroundCutImageProcess
    {
        /// <summary>
        /// Strokes for each side. _totalSegments holds the same objects in the order they were
        /// started, so undo can remove the newest stroke from both places.
        /// </summary>
        List<DrawnSegment> _foregroundSegments = new List<DrawnSegment>();
        List<DrawnSegment> _backgroundSegments = new List<DrawnSegment>();
        List<DrawnSegment> _totalSegments = new List<DrawnSegment>();

        private Bitmap _lazyImage = null;
        /// <summary>
        /// Divisor from full image size to working size. SetImage sets it so the longer side
        /// becomes about 320 pixels, and never below 1, so small images are not enlarged.
        /// </summary>
        private float _scale = 4;

        /// <summary>
        /// Aperture sizes for the median and Gaussian passes that run on the 1200-pixel-wide mask.
        /// </summary>
        int SMOOTH_RADIUS = 15;
        int GAUSSIAN_SMOOTH_RADIUS = 5;

        public BackgroundCutImageProcess()
        {
        }

        public void SetImage(Bitmap image)
        {
            try
            {
                _lazyImage = image;
                // For a 1600x1200 photo, 1600 / 320 = 5, which gives a 320x240 working image. An
                // 800x600 photo gives 2.5.
                _scale = Math.Max(_lazyImage.Width, _lazyImage.Height) / 320f;
                if (_scale < 1) _scale = 1;
            }
            catch 
            {
            }
            // Any old strokes belong to the previous image, so they are cleared.
            Reset();
        }

        public void Reset()
        {
            _foregroundSegments.Clear();
            _backgroundSegments.Clear();
            _totalSegments.Clear();
        }

        public Bitmap StartBackgroundCut()
        {
            // Both sides need at least one stroke. Otherwise null is returned and nothing is
            // allocated.
            if (_lazyImage != null && _foregroundSegments.Count > 0 && _backgroundSegments.Count > 0)
            {

                //setup the scaled image to speed up image processing
                Bitmap scaledImage = new Bitmap((int)Math.Round(_lazyImage.Width / _scale), (int)Math.Round(_lazyImage.Height / _scale), PixelFormat.Format24bppRgb);
                // The working copy is drawn with bicubic interpolation into a 24-bit bitmap, the
                // format LazySnapping_Boost locks it in.
                Graphics g = Graphics.FromImage(scaledImage);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(_lazyImage, 0, 0, scaledImage.Width, scaledImage.Height);
                g.Dispose();

                LazySnapping_Boost lsb = new LazySnapping_Boost();
                lsb.SetImage(scaledImage);


                List<PointF> background_points = new List<PointF>();
                List<PointF> foreground_points = new List<PointF>();
                // Stroke points are fractions of the image width and height. Multiplying by the
                // full size and dividing by _scale maps them onto the working image. With a
                // 1600x1200 photo and scale 5, (0.5, 0.25) becomes (160, 60).
                foreach (DrawnSegment segment in _totalSegments)
                {
                    foreach (PointF pt in segment.Points)
                    {
                        if (segment.IsForeground)
                        {
                            foreground_points.Add(new PointF((pt.X * _lazyImage.Width) / _scale, (pt.Y * _lazyImage.Height) / _scale));
                        }
                        else
                        {
                            background_points.Add(new PointF((pt.X * _lazyImage.Width) / _scale, (pt.Y * _lazyImage.Height) / _scale));
                        }
                    }
                }

                lsb.SetBackgroundPoints(background_points);
                lsb.SetForegroundPoints(foreground_points);
                Bitmap mask = lsb.RunMaxflow();

                int newWidth = 1200;
                // Integer arithmetic keeps the aspect ratio, so 1600x1200 gives a 1200x900 mask.
                int newHeight = newWidth * _lazyImage.Height / _lazyImage.Width;

                Bitmap processed_mask_base = new Bitmap(newWidth, newHeight, PixelFormat.Format24bppRgb);
                Graphics gbase = Graphics.FromImage(processed_mask_base);
                gbase.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                gbase.DrawImage(mask, 0, 0, processed_mask_base.Width, processed_mask_base.Height);
                gbase.Dispose();

                IplImage processed_mask = BitmapConverter.ToIplImage(processed_mask_base);
                // Median and then Gaussian smoothing run in place on the enlarged mask, so the
                // mask edge changes gradually instead of in pixel-sized steps.
                Cv.Smooth(processed_mask, processed_mask, SmoothType.Median, SMOOTH_RADIUS, SMOOTH_RADIUS);
                Cv.Smooth(processed_mask, processed_mask, SmoothType.Gaussian, GAUSSIAN_SMOOTH_RADIUS);

                // The unsmoothed bitmap is replaced by the smoothed result, and the OpenCV image
                // is released once it has been converted back.
                processed_mask_base.Dispose();
                processed_mask_base = BitmapConverter.ToBitmap(processed_mask);
                Cv.ReleaseImage(processed_mask);

                // Resize the resulting mask
                Bitmap resizedMask = new Bitmap(_lazyImage.Width, _lazyImage.Height, PixelFormat.Format24bppRgb);
                Graphics gbase2 = Graphics.FromImage(resizedMask);
                gbase2.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                gbase2.DrawImage(processed_mask_base, 0, 0, resizedMask.Width, resizedMask.Height);
                gbase2.Dispose();

                processed_mask_base.Dispose();
                processed_mask_base = resizedMask;

                // Remove the background of the image using the mask above
                Bitmap processed_image = new Bitmap(_lazyImage.Width, _lazyImage.Height, PixelFormat.Format32bppArgb);
                // The source is locked as 24-bit whatever its stored format. This lets the loop
                // step three bytes per pixel in step with the 24-bit mask while writing four bytes
                // per output pixel.
                BitmapData processed_image_data = processed_image.LockBits(new Rectangle(0, 0, processed_image.Width, processed_image.Height), ImageLockMode.ReadWrite, processed_image.PixelFormat);
                BitmapData processed_image_base_data = processed_mask_base.LockBits(new Rectangle(0, 0, processed_mask_base.Width, processed_mask_base.Height), ImageLockMode.ReadOnly, processed_mask_base.PixelFormat);
                BitmapData processed_image_bmp = _lazyImage.LockBits(new Rectangle(0, 0, _lazyImage.Width, _lazyImage.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

                for (int y = 0; y < processed_image.Height; y++)
                {
                    unsafe
                    {
                        byte* img_data_ptr = (byte*)processed_image_base_data.Scan0 + y * processed_image_base_data.Stride;
                        byte* img_final_data_ptr = (byte*)processed_image_data.Scan0 + y * processed_image_data.Stride;
                        byte* img_bmp_ptr = (byte*)processed_image_bmp.Scan0 + y * processed_image_bmp.Stride;

                        for (int x = 0; x < processed_image.Width; x++)
                        {
                            byte alpha = 0;
                            // The mask byte is read predistance pixels to the right of x, at 3
                            // bytes each. With scale 5, predistance is 10, so the last 10 columns
                            // of every row get alpha 0.
                            int predistance = (int)Math.Round(_scale * 2);
                            if (x < processed_image.Width - predistance) alpha = *(img_data_ptr + 3 * predistance);

                            // Where that mask byte is non-zero, it becomes the alpha and the
                            // source colour is copied in BGR byte order.
                            if (alpha != 0)
                            {
                                img_final_data_ptr[0] = img_bmp_ptr[0];
                                img_final_data_ptr[1] = img_bmp_ptr[1];
                                img_final_data_ptr[2] = img_bmp_ptr[2];
                                img_final_data_ptr[3] = alpha;
                            }
                            else
                            {
                                img_final_data_ptr[0] = 0;
                                img_final_data_ptr[1] = 0;
                                img_final_data_ptr[2] = 0;
                                img_final_data_ptr[2] = 0;
                            }

                            img_data_ptr += 3;
                            img_final_data_ptr += 4;
                            img_bmp_ptr += 3;
                        }
                    }
                }

                // All three buffers are unlocked before the mask and working images are disposed.
                // The returned bitmap belongs to the caller.
                processed_image.UnlockBits(processed_image_data);
                _lazyImage.UnlockBits(processed_image_bmp);
                processed_mask_base.UnlockBits(processed_image_base_data);

                Bitmap res = processed_image;


                mask.Dispose();
                processed_mask_base.Dispose();
                scaledImage.Dispose();

                return res;
            }

            return null;
        }

        /// <summary>
        /// Begins a new stroke with its first point and records it both in its side's list and in
        /// the drawing-order list. Coordinates are taken as fractions of the image size, since
        /// StartBackgroundCut and DrawAllPointsOverCurrentImage scale them that way.
        /// </summary>
        public void StartSegment(double x, double y, bool isForeground)
        {
            List<DrawnSegment> vec = isForeground ? _foregroundSegments : _backgroundSegments;
            DrawnSegment seg = new DrawnSegment();
            seg.IsForeground = isForeground;

            seg.Points.Add(new PointF((float)x, (float)y));
            vec.Add(seg);
            _totalSegments.Add(seg);
        }

        /// <summary>
        /// Extends the newest stroke of the given side, which may not be the newest stroke overall.
        /// If that side has no stroke, the point is dropped.
        /// </summary>
        public void AddPoint(double x, double y, bool isForeground)
        {
            List<DrawnSegment> vec = isForeground ? _foregroundSegments : _backgroundSegments;
            if (vec.Count > 0)
            {
                vec.Last().Points.Add(new PointF((float)x, (float)y));
            }
        }

        /// <summary>
        /// Removes the newest stroke of one side from both its side list and the drawing-order
        /// list.
        /// </summary>
        public void UndoLastSegment(bool isForeground)
        {
            List<DrawnSegment> vec = isForeground ? _foregroundSegments : _backgroundSegments;
            if (vec.Count > 0)
            {
                try
                {
                    DrawnSegment seg = vec.Last();
                    vec.Remove(seg);
                    _totalSegments.Remove(seg);
                }
                catch 
                {
                }
            }
        }

        /// <summary>
        /// Removes the most recently started stroke of either side, using its IsForeground flag to
        /// pick the side list to remove it from.
        /// </summary>
        public void UndoLastSegment()
        {
            List<DrawnSegment> vec = _totalSegments;
            if (vec.Count > 0)
            {
                try
                {
                    DrawnSegment seg = vec.Last();
                    vec.Remove(seg);
                    if (seg.IsForeground) _foregroundSegments.Remove(seg);
                    else _backgroundSegments.Remove(seg);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns a full-size copy of the image with each stroke drawn as 4-pixel lines between
        /// consecutive points. Background strokes are red and foreground strokes are blue, and a
        /// stroke with only one point draws nothing. Needs an image set by SetImage.
        /// </summary>
        public Bitmap DrawAllPointsOverCurrentImage()
        {
            Pen originalPen = new Pen(System.Drawing.Color.Blue, 4);
            Pen foregroundPen = new Pen(System.Drawing.Color.Red, 4);

            Bitmap drawnMask = new Bitmap(_lazyImage.Width, _lazyImage.Height);
            Graphics maskGraphics = Graphics.FromImage(drawnMask);
            maskGraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            maskGraphics.DrawImage(_lazyImage, 0, 0, _lazyImage.Width, _lazyImage.Height);

            foreach (DrawnSegment seg in _backgroundSegments)
            {
                for (int i = 1; i < seg.Points.Count; i++)
                {
                    PointF follow = seg.Points[i - 1];
                    PointF leader = seg.Points[i];
                    float x = follow.X * drawnMask.Width;
                    float y = follow.Y * drawnMask.Height;
                    float x1 = leader.X * drawnMask.Width;
                    float y1 = leader.Y * drawnMask.Height;

                    maskGraphics.DrawLine(foregroundPen, x, y, x1, y1);
                }
            }

            foreach (DrawnSegment seg in _foregroundSegments)
            {
                for (int i = 1; i < seg.Points.Count; i++)
                {
                    PointF follow = seg.Points[i - 1];
                    PointF leader = seg.Points[i];
                    float x = follow.X * drawnMask.Width;
                    float y = follow.Y * drawnMask.Height;
                    float x1 = leader.X * drawnMask.Width;
                    float y1 = leader.Y * drawnMask.Height;

                    maskGraphics.DrawLine(originalPen, x, y, x1, y1);
                }
            }

            maskGraphics.Dispose();
            originalPen.Dispose();
            foregroundPen.Dispose();

            return drawnMask;
        }

        /// <summary>
        /// Returns the live list, not a copy. Adding or removing through it does not update
        /// _totalSegments, which StartBackgroundCut reads.
        /// </summary>
        public List<DrawnSegment> ForegroundSegments
        {
            get { return _foregroundSegments; }
        }

        public List<DrawnSegment> BackgroundSegments
        {
            get { return _backgroundSegments; }
        }
    }


    /// <summary>
    /// One stroke: its points in drawing order and the side it marks.
    /// </summary>
    public class DrawnSegment
    {
        public List<PointF> Points = new List<PointF>();
        public bool IsForeground = false;

        public DrawnSegment()
        {
        }
    }
            
}

/*
 * Builds animated GIFs from image files and extracts or overlays frames of existing GIFs.
 * CreateGif loads each frame, resizes it to the first frame's size, reduces it to at most 256
 * colours through ImageMagick, and hands it to the encoder with its delay. ApplyOverlayToGif
 * splits a GIF into overlaid PNG files in a temporary folder, collects their delays, and passes
 * both lists to CreateGif. SaveGifFrame picks one frame by 1-based number and writes it out as a
 * JPEG.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using ImageMagick;

namespace ImageProcessing
{
    public class GifUtils
    {
        public static void CreateGif(List<string> frames, double framerate, string outputFilename, List<int> frameDurations = null)
        {
            if (framerate <= 0)
            {
                framerate = 1; // fallback to some sane default
            }

            // Milliseconds per frame, truncated: a framerate of 4 gives 250 and 3 gives 333.
            int delayPerFrame = (int)(1000.0 / framerate);

            var gifEncoder = new Gif.Components.AnimatedGifEncoder();
            gifEncoder.SetRepeat(0); // 0=unlimited loop, 1=single loop
            gifEncoder.Start(outputFilename);

            int bestWidth = 0;
            int bestHeight = 0;

            int frameIndex = 0;
            try
            {
                foreach (string frameFilename in frames)
                {
                    Bitmap frame = new Bitmap(frameFilename);
                    try
                    {
                        // The first frame sets the target size for every later frame.
                        if (bestWidth == 0 || bestHeight == 0)
                        {
                            if (frame != null)
                            {
                                bestWidth = frame.Width;
                                bestHeight = frame.Height;
                            }
                        }

                        if (frame != null)
                        {
                            // Mismatched frames are stretched, not cropped, to the first frame's
                            // size; the original is disposed and replaced so the finally block
                            // frees the resized copy.
                            if (frame.Width != bestWidth || frame.Height != bestHeight)
                            {
                                var temp = ResizeFrame(frame, bestWidth, bestHeight);
                                frame.Dispose();
                                frame = temp;
                            }
                        }

                        Bitmap quantized = null;
                        // convert this frame to use a 256 (or less) color palette

                        using (var image = new MagickImage(ImageUtils.GetImage(frame, null)))
                        {
                            image.Quantize(new QuantizeSettings()
                            {
                               Colors = 256,
                               DitherMethod = DitherMethod.FloydSteinberg
                            });

                            quantized = new Bitmap(new MemoryStream(image.ToByteArray(MagickFormat.Png)));
                        }
                        
                        // An explicit duration wins for this index; if the list is shorter than
                        // the frame list, the remaining frames use delayPerFrame.
                        int delay = (frameDurations != null && frameIndex < frameDurations.Count) ? frameDurations[frameIndex] : delayPerFrame;
                        gifEncoder.SetDelay(delay);
                        gifEncoder.AddFrame(quantized);

                        // The encoder has already taken the frame, so the quantized copy can be
                        // freed before the next iteration.
                        quantized.Dispose();
                        frameIndex++;
                    }
                    finally
                    {
                        frame.Dispose();
                    }
                }
            }
            finally
            {
                // Finish runs even when a frame fails, so the output file is closed with whatever
                // frames were added.
                gifEncoder.Finish();
            }
        }

        /// <summary>
        /// Stretches to exactly width by height without keeping the aspect ratio; the caller owns
        /// and must dispose the returned bitmap.
        /// </summary>
        private static Bitmap ResizeFrame(Bitmap frame, int width, int height)
        {
            Bitmap returnValue = new Bitmap(width, height);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(returnValue))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(frame, 0, 0, width, height);
            }
            return returnValue;
        }

        public static void ApplyOverlayToGif(Bitmap gifImg, Bitmap overlayImage, string outputFilename)
        {
            string tmpFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(tmpFolder);

            try
            {
                string fname;

                int numframes = gifImg.GetFrameCount(FrameDimension.Time);
                // Frame delays come as 4-byte little-endian integers in hundredths of a second.
                byte[] times = gifImg.GetPropertyItem(0x5100/*PropertyTagFrameDelay*/).Value;

                var frames = new List<string>();

                
                List<int> frameDurations = new List<int>();
                for (int i = 0; i < numframes; i++)
                {
                    gifImg.SelectActiveFrame(FrameDimension.Time, i);

                    // Delay (GDI+ lists every frame's, libgdiplus only the selected frame's)
                    if (times.Length <= 4 * i) times = gifImg.GetPropertyItem(0x5100).Value;
                    // Frame i reads at offset 4*i, so frame 2 reads bytes 8 to 11; a 4-byte array
                    // holding only the selected frame's delay is read at offset 0.
                    int frameDelay = BitConverter.ToInt32(times, times.Length > 4 * i ? 4 * i : 0);

                    // Zero-padded numbers such as 0001 and 0002 keep the files in frame order.
                    fname = Path.Combine(tmpFolder, String.Format("{0:0000}.gif", i + 1));

                    using (Bitmap bmp = new Bitmap(gifImg.Width, gifImg.Height, PixelFormat.Format32bppArgb))
                    {
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            g.DrawImage(gifImg, 0, 0, gifImg.Width, gifImg.Height);
                            // The overlay is stretched over the whole frame and drawn after it, so
                            // it sits on top.
                            g.DrawImage(overlayImage, 0, 0, gifImg.Width, gifImg.Height);
                        }

                        bmp.Save(fname, ImageFormat.Png);
                    }

                    // Hundredths become milliseconds, so a delay of 5 becomes 50.
                    frameDurations.Add(frameDelay * 10);
                    frames.Add(fname);
                }

                // The rate of 1 only matters for frames without a listed duration, and every frame
                // here has one.
                CreateGif(frames, 1, outputFilename, frameDurations);
            }
            finally
            {
                // Cleanup errors are ignored so they cannot hide the result or an earlier
                // exception.
                try { Directory.Delete(tmpFolder, recursive: true); }
                catch { }
            }
        }

        public static void SaveGifFrame(string originalImageFilename, int frameNumber, string outputFilename)
        {
            Image originalImage = Image.FromFile(originalImageFilename);
            int totalFrames = originalImage.GetFrameCount(FrameDimension.Time);
            // Clamps the 1-based number: 0 becomes 1, and 9 on a 5-frame image becomes 5.
            if (frameNumber <= 0)
            {
                frameNumber = 1;
            }
            if (frameNumber >= totalFrames)
            {
                frameNumber = totalFrames;
            }
            int frameId = frameNumber - 1; //we pass frame numbers in 1 indexes, so convert to array indexes
            originalImage.SelectActiveFrame(FrameDimension.Time, frameId);

            // Re-encodes the selected frame at its own size as 24-bit JPEG.
            MemoryStream streamOut = ImageUtils.ResizeImage(originalImage, originalImage.Width, originalImage.Height, PixelFormat.Format24bppRgb, ImageFormat.Jpeg);
            streamOut.Seek(0, SeekOrigin.Begin);
            File.WriteAllBytes(outputFilename, streamOut.ToArray());
            streamOut.Dispose();
            originalImage.Dispose();
        }

    }
}

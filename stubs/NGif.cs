// Stand-in for NGif's Gif.Components.AnimatedGifEncoder, of which GifUtils calls only these members;
// it is not served. It writes a real animated GIF with the frames, delays and repeat count given:
// the work is handed on to Magick.NET.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ImageMagick;

namespace Gif.Components
{
    public class AnimatedGifEncoder
    {
        private MagickImageCollection _frames;
        private string _filename;
        private int _repeat = -1;
        private int _delay;

        /// <summary>Times the frames are played over: 0 for ever, -1 (the default) once.</summary>
        public void SetRepeat(int iter)
        {
            _repeat = iter;
        }

        /// <summary>Delay of the frames added from now on, in milliseconds.</summary>
        public void SetDelay(int ms)
        {
            _delay = ms;
        }

        public bool Start(string file)
        {
            _filename = file;
            _frames = new MagickImageCollection();
            return true;
        }

        public bool AddFrame(Image im)
        {
            using (var stream = new MemoryStream())
            {
                im.Save(stream, ImageFormat.Png);
                var frame = new MagickImage(stream.ToArray());
                frame.AnimationDelay = (uint)(_delay / 10);
                frame.AnimationIterations = _repeat < 0 ? 1u : (uint)_repeat;
                _frames.Add(frame);
            }
            return true;
        }

        public bool Finish()
        {
            _frames.Write(_filename, MagickFormat.Gif);
            _frames.Dispose();
            return true;
        }
    }
}

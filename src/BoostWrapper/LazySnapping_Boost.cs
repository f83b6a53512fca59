using System;
using System.Runtime.InteropServices;

namespace BoostWrapper
{
    /// <summary>
    /// Lazy snapping on Boost's graph max-flow: hands the work to LazySnapping_Boost.cpp,
    /// built into liblazysnapping_boost.so beside this library.
    /// </summary>
    public class LazySnapping_Boost
    {
        /// <summary>
        /// Resolved by the runtime as liblazysnapping_boost.so on Linux. The native side reads the
        /// image and seed buffers and writes into mask.
        /// </summary>
        [DllImport("lazysnapping_boost", EntryPoint = "lazysnapping_run_maxflow")]
        private static extern unsafe void RunMaxflowNative(byte* image, int width, int height, int stride,
            int* forePts, int foreCount, int* backPts, int backCount, byte* mask, int maskStride);

        /// <summary>
        /// Holds no state; instances only forward to the native call.
        /// </summary>
        public LazySnapping_Boost()
        {
        }

        /// <summary>
        /// Cuts a 24bpp BGR image into foreground and background from seed points given as (x, y) pixel pairs.
        /// A foreground pixel of the 24bpp mask gets 255 in all three bytes, any other 0.
        /// </summary>
        public unsafe void runMaxflow(byte* image, int width, int height, int stride,
            int* forePts, int foreCount, int* backPts, int backCount, byte* mask, int maskStride)
        {
            // Every pointer must stay valid, and pinned if it points into managed memory, until
            // this returns.
            RunMaxflowNative(image, width, height, stride, forePts, foreCount, backPts, backCount, mask, maskStride);
        }
    }
}

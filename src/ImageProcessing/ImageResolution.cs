/*
 * Lists the four thumbnail resolution values, numbered 0 to 3 from small to large.
 */
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

using ExifLibrary;


namespace ImageProcessing
{
    public enum ImageResolution
    {
        SmallThumb = 0,
        MediumThumb = 1,
        FullSizeThumb = 2,
        LargeSizeThumb = 3
    }
}

/*
 * Adds two ImageTransform helpers: a high-quality resize that takes ownership of its source
 * bitmap, and a half-turn rotation done in place on the bitmap it is given.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace TelmeDor.ImageProcessor
{
    public partial class ImageTransform
    {
        public static Bitmap Resize(Bitmap org, int width, int height)
        {
            Bitmap newImage = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            newImage.SetResolution(org.HorizontalResolution, org.VerticalResolution);

            using (Graphics g = Graphics.FromImage(newImage))
            {
                // Set the resizing quality
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                using (ImageAttributes attrs = new ImageAttributes())
                {
                    // Mirrors the source past its edges, so bicubic sampling at the border reads
                    // real pixels instead of blending in transparent ones and leaving a faint
                    // fringe.
                    attrs.SetWrapMode(WrapMode.TileFlipXY);
                    g.DrawImage(org,
                      new Rectangle(0, 0, width, height),
                      0,
                      0,
                      org.Width,
                      org.Height,
                      GraphicsUnit.Pixel,
                      attrs);
                }
            }
            // The source is disposed here, so callers must not use org after the call and keep
            // only the returned bitmap.
            org.Dispose();
            return newImage;
        }

        public static void Rotate180(Bitmap bmp)
        {
            bmp.RotateFlip(RotateFlipType.Rotate180FlipNone);
        }
    }
}

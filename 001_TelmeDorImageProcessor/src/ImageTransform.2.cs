using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace TelmeDor.ImageProcessor
{
    public class ImageTransform
    {
        private ImageTransform()
        {
        }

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
            org.Dispose();
            return newImage;
        }

		public static Bitmap Crop(Bitmap org, int x, int y, int width, int height)
		{
			Bitmap newImage = new Bitmap(width, height, PixelFormat.Format32bppArgb);
			using(Graphics g = Graphics.FromImage(newImage))
			{
				Rectangle srcRect = new Rectangle(x, y, width, height);
				Rectangle destRect = new Rectangle(0, 0, width, height);

				g.DrawImage(org, destRect, srcRect, GraphicsUnit.Pixel);
			}
			org.Dispose();
			return newImage;
		}

        public static void Rotate90(Bitmap bmp)
        {
            bmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
        }

        public static void Rotate180(Bitmap bmp)
        {
            bmp.RotateFlip(RotateFlipType.Rotate180FlipNone);
        }

        public static void Rotate270(Bitmap bmp)
        {
            bmp.RotateFlip(RotateFlipType.Rotate270FlipNone);
        }

        public static void FlipX(Bitmap bmp)
        {
            bmp.RotateFlip(RotateFlipType.RotateNoneFlipX);
        }

        public static void FlipY(Bitmap bmp)
        {
            bmp.RotateFlip(RotateFlipType.Rotate180FlipX);
        }

        public static void FlipXY(Bitmap bmp)
        {
            bmp.RotateFlip(RotateFlipType.Rotate180FlipNone);
        }
    }
}

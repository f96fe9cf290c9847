namespace TelmeDor.ImageProcessor
{
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Security.Permissions;
	
	/// <summary>
	/// ImageTransform class
	/// </summary>
	public sealed partial class ImageTransform {
		/// <summary>
		/// Create new instance of ImageTransform class.
		/// </summary>
		private ImageTransform() {
		}

		/// <summary>
		/// Resize bitmap
		/// </summary>
		/// <param name="src">Source image</param>
		/// <param name="width">New width</param>
		/// <param name="height">New height</param>
		/// <returns>Image</returns>
		public static Bitmap Resize(Image src, int width, int height) {
			if (width == 0) width = 1;
			if (height == 0) height = 1;
			
			Bitmap copy = new Bitmap(width, height, PixelFormat.Format32bppArgb);
			copy.SetResolution(src.HorizontalResolution, src.VerticalResolution);

			using (Graphics g = Graphics.FromImage(copy)) {
				g.DrawImage(src, 0, 0, width, height);
			}

			return copy;
		}

		/// <summary>
		/// Crop bitmap
		/// </summary>
		/// <param name="src">Source bitmap</param>
		/// <param name="rect">Rectangle to crop</param>
		/// <returns>Bitmap</returns>
		public static Bitmap Crop(Bitmap src, Rectangle rect) {
			return Crop(src, rect.X, rect.Y, rect.Width, rect.Height);
		}

		/// <summary>
		/// Crop bitmap
		/// </summary>
		/// <param name="src">Source bitmap</param>
		/// <param name="x">Left offset</param>
		/// <param name="y">Top offset</param>
		/// <param name="width">Width</param>
		/// <param name="height">Height</param>
		/// <returns>Bitmap</returns>
		public static Bitmap Crop(Bitmap src, int x, int y, int width, int height) {
			Bitmap copy = new Bitmap(width, height, PixelFormat.Format32bppArgb);
			copy.SetResolution(src.HorizontalResolution, src.VerticalResolution);
			
			using (Graphics g = Graphics.FromImage(copy)) {
					g.DrawImage(src, 0, 0, new Rectangle(x, y, width, height), GraphicsUnit.Pixel);
			}
			
			return copy;
		}

		/// <summary>
		/// Rotate image on 90 degrees
		/// </summary>
		/// <param name="src">Source image</param>
		public static void Rotate90(Bitmap src) {
			src.RotateFlip(RotateFlipType.Rotate90FlipNone);
		}

		/// <summary>
		/// Rotate image on 270 degrees
		/// </summary>
		/// <param name="src">Source image</param>
		public static void Rotate270(Bitmap src) {
			src.RotateFlip(RotateFlipType.Rotate270FlipNone);
		}

		/// <summary>
		/// Flip image in horizontal direction
		/// </summary>
		/// <param name="src">Source image</param>
		/// <returns>Returns horizontally flipped image in bitmap format</returns>
		public static Bitmap FlipX(Bitmap src) {
			return Flip(src, true, false);
		}

		/// <summary>
		/// Flip image in vertical direction
		/// </summary>
		/// <param name="src">Source image</param>
		/// <returns>Returns vercally flipped image in bitmap format</returns>
		public static Bitmap FlipY(Bitmap src) {
			return Flip(src, false, true);
		}

		/// <summary>
		/// Flip image in both vertical and horizontal directions
		/// </summary>
		/// <param name="src">Source image</param>
		/// <returns>Returns image in bitmap format, vertically and horizontally flipped</returns>
		public static Bitmap FlipXY(Bitmap src) {
			return Flip(src, true, true);
		}

		#region Private
		/// <summary>
		/// Flip image in specified directions 
		/// </summary>
		/// <param name="bmp">Source image</param>
		/// <param name="flipX">Flip horizontally</param>
		/// <param name="flipY">Flip vertically</param>
		/// <returns>Returns specially flipped image in bitmap format</returns>
		private static Bitmap Flip(Bitmap bmp, bool flipX, bool flipY) {
			if (flipX && flipY)
				bmp.RotateFlip(RotateFlipType.RotateNoneFlipXY);
			// libgdiplus leaves the pixels as they are for a flip without a rotation, so each single
			// flip is done as a rotation with a flip and the rotation back.
			else if (flipX) {
				bmp.RotateFlip(RotateFlipType.Rotate90FlipY);
				bmp.RotateFlip(RotateFlipType.Rotate270FlipNone);
			}
			else if (flipY) {
				bmp.RotateFlip(RotateFlipType.Rotate90FlipX);
				bmp.RotateFlip(RotateFlipType.Rotate270FlipNone);
			}
			return bmp;
		}
		#endregion
	}
}

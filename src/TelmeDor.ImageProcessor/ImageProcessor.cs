namespace TelmeDor.ImageProcessor
{
	using System;
	using System.IO;
	using System.Text;
	using System.Drawing;
	using System.Web;
	using System.Collections;
	using System.Drawing.Text;
	using System.Globalization;
	using System.Drawing.Imaging;
	using System.Security;
	using System.Security.Permissions;

	/// <summary>
	/// ImageProcessor class
	/// </summary>
	public class ImageProcessor {
		private static string version = "2.6.0";

		private Bitmap image;
		private Color matteColor = Color.White;
		private Hashtable exifData;

		/// <summary>
		/// Version number
		/// </summary>
		public static string Version { get { return version; } }

		/// <summary>
		/// Image width
		/// </summary>
		public int Width { get { return image.Width; } }

		/// <summary>
		/// Image height
		/// </summary>
		public int Height { get { return image.Height; } }

		/// <summary>
		/// Matte Color
		/// </summary>
		public Color Matte {
			get { return matteColor; }
			set { matteColor = value; }
		}

		/// <summary>
		/// Bitmap image
		/// </summary>
		public Bitmap Bitmap { get { return image; } }

		/// <summary>
		/// Open image file from specified path.
		/// </summary>
		/// <param name="filename">Path to load file</param>
		public ImageProcessor(string filename) : this(filename, true) { }

		/// <summary>
		/// Open image file from specified path.
		/// </summary>
		/// <param name="filename">Path to image file</param>
		/// <param name="autoOrient">Autofix image orientation</param>
		public ImageProcessor(string filename, bool autoOrient) {
			Image src = Image.FromFile(GetFullPath(filename));
			
			exifData = new Hashtable();
			ReadExif(src, false, false);
			
			image = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
			image.SetResolution(src.HorizontalResolution, src.VerticalResolution);
			using (Graphics g = Graphics.FromImage(image))
				g.DrawImage(src, 0, 0);
				
			if (autoOrient == true)
				AutoOrient();
			
			src.Dispose();
		}

		/// <summary>
		/// Open image from an image object
		/// </summary>
		/// <param name="src">Source image</param>
		public ImageProcessor(System.Drawing.Image src) : this(src.Width, src.Height) {
			image.SetResolution(src.HorizontalResolution, src.VerticalResolution);
			using (Graphics g = Graphics.FromImage(image))
				g.DrawImage(src, 0, 0);
		}

		/// <summary>
		/// Create blank image with specified width and height
		/// </summary>
		/// <param name="width">Image width</param>
		/// <param name="height">Image height</param>
		public ImageProcessor(int width, int height) {
			exifData = new Hashtable();
			image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
		}

		/// <summary>
		/// Save image from memory to specific file path.
		/// </summary>
		/// <param name="filename">Path to save file</param>
		public void Save(string filename) {
			CreateFilePath(filename);

			image.Save(GetFullPath(filename));
		}

		/// <summary>
		/// Save image from memory to specific file path with a different image format.
		/// </summary>
		/// <param name="filename">Path to save file</param>
		/// <param name="format">Image Format</param>
		public void Save(string filename, ImageFormat format) {
			CreateFilePath(filename);
			
			image.Save(GetFullPath(filename), format);
		}

		/// <summary>
		/// Save image in JPEG format with metadata, if any
		/// </summary>
		/// <param name="filename">Path to save file</param>
		/// <param name="quality">JPEG Image Quality (0-100)</param>
		/// <param name="saveMetaData">Save metadata</param>
		public void SaveJPEG(string filename, int quality, bool saveMetaData) {
			CreateFilePath(filename);
			
			ImageCodecInfo codec = GetEncoderInfo("image/jpeg");
			EncoderParameters parameters = new EncoderParameters(1);
			parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
			
			// Flatten image onto the matte color
			Bitmap dstImg = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
			dstImg.SetResolution(image.HorizontalResolution, image.VerticalResolution);
			using (Graphics g = Graphics.FromImage(dstImg)) {
				g.Clear(matteColor);
				g.DrawImage(image, 0, 0);
			}

			// Save metadata
			if (saveMetaData && exifData.Count > 0) {
				foreach (DictionaryEntry entry in exifData) 
					dstImg.SetPropertyItem((PropertyItem)entry.Value);

				try {
					// Optional support for Software and DateTime tags
					ASCIIEncoding encoding = new ASCIIEncoding();

					// Set Software tag
					string software = "TelmeDor ImageProcessor " + version + "\0";
					PropertyItem pItem = dstImg.GetPropertyItem(0x131);
					pItem.Value = encoding.GetBytes(software);
					pItem.Len = encoding.GetByteCount(software);
					dstImg.SetPropertyItem(pItem);

					// Set DateTime tag
					string now = DateTime.Now.ToString("yyyy:MM:dd HH:mm:ss") + "\0";
					pItem.Id = 0x0132;
					pItem.Value = encoding.GetBytes(now);
					pItem.Len = encoding.GetByteCount(now);
					dstImg.SetPropertyItem(pItem);
				}
				catch {
				}
			}
			
			try {
				dstImg.Save(GetFullPath(filename), codec, parameters);
			} finally {
				dstImg.Dispose();
				parameters.Dispose();
			}
		}

		/// <summary>
		/// Save image in GIF format
		/// </summary>
		/// <param name="filename">Path to save file</param>
		public void SaveGIF(string filename) {
			SaveGIF(filename, Palette.Adaptive, 255, DitherMethod.FloydSteinberg);
		}

		/// <summary>
		/// Save image in GIF format
		/// </summary>
		/// <param name="filename">Path to save file</param>
		/// <param name="pal">Palette</param>
		/// <param name="maxColors">Max colors</param>
		/// <param name="dither">Dither method</param>
		public void SaveGIF(string filename, Palette pal, int maxColors, DitherMethod dither) {
			CreateFilePath(filename);

			Bitmap srcImg = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
			srcImg.SetResolution(image.HorizontalResolution, image.VerticalResolution);
			
			for (int offsetY = 0; offsetY < srcImg.Height; offsetY++) {
				for (int offsetX = 0; offsetX < srcImg.Width; offsetX++) {
					if (image.GetPixel(offsetX, offsetY).A > 0)
						srcImg.SetPixel(offsetX, offsetY, matteColor);
					else
						srcImg.SetPixel(offsetX, offsetY, Color.FromArgb(0, 0, 0, 0));
				}
			}

			using (Graphics g = Graphics.FromImage(srcImg))
				g.DrawImage(image, 0, 0);

			if (AllowUnmanaged()) {
				GifImage gifImage = new GifImage(srcImg, pal, maxColors, dither);			
				gifImage.Save(GetFullPath(filename));
				gifImage.Dispose();
			}
			else {
				srcImg.Save(GetFullPath(filename));
			}

			srcImg.Dispose();
		}

		/// <summary>
		/// Save image in PNG format
		/// </summary>
		/// <param name="filename">Path to save file</param>
		public void SavePNG(string filename) {
			Save(filename, ImageFormat.Png);
		}

		/// <summary>
		/// Save image in TIFF format
		/// </summary>
		/// <param name="filename">Path to save file</param>
		public void SaveTIFF(string filename) {
			Save(filename, ImageFormat.Tiff);
		}

		/// <summary>
		/// Save image in BMP format
		/// </summary>
		/// <param name="filename">Path to save file</param>
		public void SaveBMP(string filename) {
			Save(filename, ImageFormat.Bmp);
		}

		/// <summary>
		/// Save image in EMF format
		/// </summary>
		/// <param name="filename">Path to save file</param>
		public void SaveEMF(string filename) {
			Save(filename, ImageFormat.Emf);
		}

		/// <summary>
		/// Save image in EXIF format
		/// </summary>
		/// <param name="filename">Path to save file</param>
		public void SaveEXIF(string filename) {
			Save(filename, ImageFormat.Exif);
		}

		/// <summary>
		/// Save image in WMF format
		/// </summary>
		/// <param name="filename">Path to save file</param>
		public void SaveWMF(string filename) {
			Save(filename, ImageFormat.Wmf);
		}
		
		/// <summary>
		/// Resize current image
		/// </summary>
		/// <param name="width">New width</param>
		/// <param name="height">New height</param>
		public void Resize(int width, int height) {
			Resize(width, height, false);
		}

		/// <summary>
		/// Resize current image, with an option to keep current aspect ratio
		/// </summary>
		/// <param name="width">New width</param>
		/// <param name="height">New height</param>
		/// <param name="keepAspect">Keep aspect ratio</param>
		public void Resize(int width, int height, bool keepAspect) {
			if (width <= 0) width = Int32.MaxValue;
			if (height <= 0) height = Int32.MaxValue;
			
			if (image != null) {
				if (keepAspect) {
					int[] newsize = CalculateNewSize(width, height);
					width = newsize[0];
					height = newsize[1];
				}

				// Resize
				image = ImageTransform.Resize(image, width, height);
			}
		}

		/// <summary>
		/// Resize current image to fit specified bounds
		/// </summary>
		/// <param name="width">Upper width limit</param>
		/// <param name="height">Upper height limit</param>
		public void Fit(int width, int height) {
			if (width <= 0) width = Int32.MaxValue;
			if (height <= 0) height = Int32.MaxValue;
			
			if (image != null) {
				if (image.Width > width || image.Height > height) {
					int[] newsize = CalculateNewSize(width, height);
					width = newsize[0];
					height = newsize[1];

					// Resize
					image = ImageTransform.Resize(image, width, height);
				}
			}
		}

		/// <summary>
		/// Crop image by rectangle
		/// </summary>
		/// <param name="rect">Crop rectangle</param>
		public void Crop(Rectangle rect) {
			Crop(rect.X, rect.Y, rect.Width, rect.Height);
		}

		/// <summary>
		/// Crop image by specified rectangle
		/// </summary>
		/// <param name="x">Left offset</param>
		/// <param name="y">Top offset</param>
		/// <param name="width">Image width</param>
		/// <param name="height">Image height</param>
		public void Crop(int x, int y, int width, int height) {
			image = ImageTransform.Crop(image, x, y, width, height);
		}

		/// <summary>
		/// Automatically change image orientation based on Exif tags
		/// </summary>
		public void AutoOrient() {
			if (exifData.ContainsKey(0x0112)) {
				PropertyItem exifTag = (PropertyItem)exifData[0x0112];
				
				switch (exifTag.Value[0]) {
					case 2:
						image.RotateFlip(RotateFlipType.RotateNoneFlipX);
						break;
					case 3:
						image.RotateFlip(RotateFlipType.Rotate180FlipNone);
						break;
					case 4:
						image.RotateFlip(RotateFlipType.Rotate180FlipX);
						break;
					case 5:
						image.RotateFlip(RotateFlipType.Rotate90FlipX);
						break;
					case 6:
						image.RotateFlip(RotateFlipType.Rotate90FlipNone);
						break;
					case 7:
						image.RotateFlip(RotateFlipType.Rotate270FlipX);
						break;
					case 8:
						image.RotateFlip(RotateFlipType.Rotate270FlipNone);
						break;
				}
				ResetExifOrientation();
			}
		}

		/// <summary>
		/// Rotate image to left by 90 degrees
		/// </summary>
		public void RotateLeft() {
			ImageTransform.Rotate270(image);
		}

		/// <summary>
		/// Rotate image to right by 90 degrees
		/// </summary>
		public void RotateRight() {
			ImageTransform.Rotate90(image);
		}

		/// <summary>
		/// Flip image horizontally
		/// </summary>
		public void FlipHorizontal() {
			ImageTransform.FlipX(image);
		}

		/// <summary>
		/// Flip image vertically
		/// </summary>
		public void FlipVertical() {
			ImageTransform.FlipY(image);
		}

		/// <summary>
		/// Flip image horizontally and vertically
		/// </summary>
		public void FlipBoth() {
			ImageTransform.FlipXY(image);
		}
		
		/// <summary>
		/// Invert image
		/// </summary>
		public void Invert() {
			ColorTransform.Invert(image);
		}

		/// <summary>
		/// Convert image into Gray scale
		/// </summary>
		public void GrayScale() {
			ColorTransform.GrayScale(image);
		}

		/// <summary>
		/// Convert image into Sepia tone
		/// </summary>
		public void Sepia() {
			ColorTransform.Sepia(image);
		}

		/// <summary>
		/// Set image brightness
		/// </summary>
		/// <param name="brightness">Brightness (-100 to 100)</param>
		public void Brightness(int brightness) {
			brightness = InRange(brightness, -100, 100);
			ColorTransform.Brightness(image, brightness/255f);
		}

		/// <summary>
		/// Set image contrast
		/// </summary>
		/// <param name="contrast">Contrast (-100 to 100)</param>
		public void Contrast(int contrast) {
			contrast = InRange(contrast, -100, 100);
			ColorTransform.Contrast(image, contrast/100f);
		}
		
		/// <summary>
		/// Set image saturation
		/// </summary>
		/// <param name="saturation">Saturation (0-100)</param>
		public void Saturation(int saturation) {
			saturation = InRange(saturation, 0, 100);
			ColorTransform.Saturation(image, saturation/100f);
		}

		/// <summary>
		/// Set image hue (degrees)
		/// </summary>
		/// <param name="degree">Hue in degree (0-360)</param>
		public void Hue(int degree) {
			degree = InRange(degree, 0, 360);
			ColorTransform.Hue(image, degree);
		}

		/// <summary>
		/// Set image gamma
		/// </summary>
		/// <param name="red">Red</param>
		/// <param name="green">Green</param>
		/// <param name="blue">Blue</param>
		public void Gamma(double red, double green, double blue) {
		}

		/// <summary>
		/// Colorize image with specified color
		/// </summary>
		/// <param name="c">Color</param>
		public void Colorize(Color c) {
			ColorTransform.Colorize(image, c);
		}

		/// <summary>
		/// Set image transparency
		/// </summary>
		/// <param name="alpha">Transparency level (0-100)</param>
		public void Alpha(int alpha) {
			alpha = InRange(alpha, 0, 100);
			ColorTransform.Alpha(image, alpha/100f);
		}

		/// <summary>
		/// Set image threshold
		/// </summary>
		/// <param name="threshold">Threshold value (0-255)</param>
		public void Threshold(int threshold) {
			threshold = InRange(threshold, 0, 255);
			ColorTransform.Threshold(image, threshold);
		}

		/// <summary>
		/// Perform default smoothing filter
		/// </summary>
		public void Smooth() {
			Smooth(1);
		}

		/// <summary>
		/// Perform smoothing filter by specified weight value
		/// </summary>
		/// <param name="weight">Weight</param>
		public void Smooth(int weight) {
			ConvolutionFilter.Smooth(image, weight);
		}

		/// <summary>
		/// Perform default Gaussian blur filter
		/// </summary>
		public void GaussianBlur() {
			GaussianBlur(4);
		}

		/// <summary>
		/// Perform Gaussian blur filter by specified weight value
		/// </summary>
		/// <param name="weight">Weight</param>
		public void GaussianBlur(int weight) {
			ConvolutionFilter.GaussianBlur(image, weight);
		}

		/// <summary>
		/// Perform default sharp filter
		/// </summary>
		public void Sharpen() {
			Sharpen(15);
		}

		/// <summary>
		/// Perform sharp filter by specified weight value
		/// </summary>
		/// <param name="weight">Weight</param>
		public void Sharpen(int weight) {
			ConvolutionFilter.Sharpen(image, weight);
		}

		/// <summary>
		/// Perform default mean removal filter
		/// </summary>
		public void MeanRemoval() {
			MeanRemoval(9);
		}

		/// <summary>
		/// Perform mean removal filter by specified weight value
		/// </summary>
		/// <param name="weight">Weight</param>
		public void MeanRemoval(int weight) {
			ConvolutionFilter.MeanRemoval(image, weight);
		}

		/// <summary>
		/// Emboss image with specified mask
		/// </summary>
		public void Emboss() {
			ConvolutionFilter.EmbossLaplacian(image);
		}

		/// <summary>
		/// Perform edge detection
		/// </summary>
		public void EdgeDetect() {
			ConvolutionFilter.EdgeDetectQuick(image);
		}

		/// <summary>
		/// Add watermark image to current image
		/// </summary>
		/// <param name="filename">Watermark image</param>
		/// <param name="x">Left Offset</param>
		/// <param name="y">Top Offset</param>
		public void AddWatermark(string filename, int x, int y) {
			AddWatermark(filename, x, y, Color.Transparent, 100);
		}
		/// <summary>
		/// Add watermark image to current image
		/// </summary>
		/// <param name="watermark">Watermark image</param>
		/// <param name="x">Left Offset</param>
		/// <param name="y">Top Offset</param>
		public void AddWatermark(Bitmap watermark, int x, int y) {
			AddWatermark(watermark, x, y, Color.Transparent, 100);
		}

		/// <summary>
		/// Add watermark image to current image with a set transparent color
		/// </summary>
		/// <param name="filename">Watermark image</param>
		/// <param name="x">Left Offset</param>
		/// <param name="y">Top Offset</param>
		/// <param name="transparencyColor">Color To Set as Transparent</param>
		public void AddWatermark(string filename, int x, int y, Color transparencyColor) {
			AddWatermark(filename, x, y, transparencyColor, 100);
		}
		/// <summary>
		/// Add watermark image to current image with a set transparent color
		/// </summary>
		/// <param name="watermark">Watermark image</param>
		/// <param name="x">Left Offset</param>
		/// <param name="y">Top Offset</param>
		/// <param name="transparencyColor">Color To Set as Transparent</param>
		public void AddWatermark(Bitmap watermark, int x, int y, Color transparencyColor) {
			AddWatermark(watermark, x, y, transparencyColor, 100);
		}

		/// <summary>
		/// Add watermark image to current image with a set opacity
		/// </summary>
		/// <param name="filename">Watermark image</param>
		/// <param name="x">Left Offset</param>
		/// <param name="y">Top Offset</param>
		/// <param name="opacity">Opacity</param>
		public void AddWatermark(string filename, int x, int y, int opacity) {
			AddWatermark(filename, x, y, Color.Transparent, opacity);
		}
		/// <summary>
		/// Add watermark image to current image with a set opacity
		/// </summary>
		/// <param name="watermark">Watermark image</param>
		/// <param name="x">Left Offset</param>
		/// <param name="y">Top Offset</param>
		/// <param name="opacity">Opacity</param>
		public void AddWatermark(Bitmap watermark, int x, int y, int opacity) {
			AddWatermark(watermark, x, y, Color.Transparent, opacity);
		}

		/// <summary>
		/// Add watermark image to current image with a set transparency color and opacity
		/// </summary>
		/// <param name="filename">Watermark image</param>
		/// <param name="x">Left Offset</param>
		/// <param name="y">Top Offset</param>
		/// <param name="transparencyColor">Color To Set as Transparent</param>
		/// <param name="opacity">Opacity</param>
		public void AddWatermark(string filename, int x, int y, Color transparencyColor, int opacity) {
			Bitmap watermark = new Bitmap(GetFullPath(filename));
			AddWatermark(watermark, x, y, transparencyColor, opacity);
			watermark.Dispose();
		}

		/// <summary>
		/// Add watermark image to current image with a set transparency color and opacity
		/// </summary>
		/// <param name="watermark">Watermark image</param>
		/// <param name="x">Left Offset</param>
		/// <param name="y">Top Offset</param>
		/// <param name="transparencyColor">Color To Set as Transparent</param>
		/// <param name="opacity">Opacity</param>
		public void AddWatermark(Bitmap watermark, int x, int y, Color transparencyColor, int opacity) {
			using (Graphics g = Graphics.FromImage(image))
			using (ImageAttributes attributes = GetImageAttributes(transparencyColor, opacity)) {
				Rectangle watermarkRect = new Rectangle(x, y, watermark.Width, watermark.Height);
				g.DrawImage(watermark, watermarkRect, 0, 0, watermark.Width, watermark.Height, GraphicsUnit.Pixel, attributes);
			}
		}

		/// <summary>
		/// Add stretched watermark image to current image
		/// </summary>
		/// <param name="filename">Watermark image</param>
		public void AddStretchedWatermark(string filename) {
			AddStretchedWatermark(filename, Color.Transparent, 100);
		}

		/// <summary>
		/// Add stretched watermark image to current image
		/// </summary>
		/// <param name="watermark">Watermark image</param>
		public void AddStretchedWatermark(Bitmap watermark) {
			AddStretchedWatermark(watermark, Color.Transparent, 100);
		}

		/// <summary>
		/// Add stretched watermark image to current image with a set transparent color
		/// </summary>
		/// <param name="filename">Bitmap image</param>
		/// <param name="transparencyColor">Color To Set as Transparent</param>
		public void AddStretchedWatermark(string filename, Color transparencyColor) {
			AddStretchedWatermark(filename, transparencyColor, 100);
		}

		/// <summary>
		/// Add stretched watermark image to current image with a set transparent color
		/// </summary>
		/// <param name="watermark">Watermark image</param>
		/// <param name="transparencyColor">Color To Set as Transparent</param>
		public void AddStretchedWatermark(Bitmap watermark, Color transparencyColor) {
			AddStretchedWatermark(watermark, transparencyColor, 100);
		}

		/// <summary>
		/// Add stretched watermark image to current image with a set opacity
		/// </summary>
		/// <param name="filename">Bitmap image</param>
		/// <param name="opacity">Opacity</param>
		public void AddStretchedWatermark(string filename, int opacity) {
			AddStretchedWatermark(filename, Color.Transparent, opacity);
		}

		/// <summary>
		/// Add stretched watermark image to current image with a set opacity
		/// </summary>
		/// <param name="watermark">Watermark image</param>
		/// <param name="opacity">Opacity</param>
		public void AddStretchedWatermark(Bitmap watermark, int opacity) {
			AddStretchedWatermark(watermark, Color.Transparent, opacity);
		}

		/// <summary>
		/// Add stretched watermark image to current image with a set transparency color and opacity
		/// </summary>
		/// <param name="filename">Watermark image</param>
		/// <param name="transparencyColor">Color To Set as Transparent</param>
		/// <param name="opacity">Opacity</param>
		public void AddStretchedWatermark(string filename, Color transparencyColor, int opacity) {
			Bitmap watermark = new Bitmap(GetFullPath(filename));
			AddStretchedWatermark(watermark, transparencyColor, opacity);
			watermark.Dispose();
		}

		/// <summary>
		/// Add stretched watermark image to current image with a set transparency color and opacity
		/// </summary>
		/// <param name="watermark">Watermark image</param>
		/// <param name="transparencyColor">Color To Set as Transparent</param>
		/// <param name="opacity">Opacity</param>
		public void AddStretchedWatermark(Bitmap watermark, Color transparencyColor, int opacity) {
			using (Graphics g = Graphics.FromImage(image))
			using (ImageAttributes attributes = GetImageAttributes(transparencyColor, opacity)) {
				Rectangle watermarkRect = new Rectangle(0, 0, image.Width, image.Height);
				g.DrawImage(watermark, watermarkRect, 0, 0, watermark.Width, watermark.Height, GraphicsUnit.Pixel, attributes);
			}
		}

		/// <summary>
		/// Add tiled watermark image to current image
		/// </summary>
		/// <param name="filename">Watermark image</param>
		/// <param name="x">Left Offset</param>
		/// <param name="y">Top Offset</param>
		public void AddTiledWatermark(string filename, int x, int y) {
			AddTiledWatermark(filename, x, y, Color.Transparent, 100);
		}
		/// <summary>
		/// Add tiled watermark image to current image
		/// </summary>
		/// <param name="watermark">Watermark image</param>
		/// <param name="x">Left Offset</param>
		/// <param name="y">Top Offset</param>
		public void AddTiledWatermark(Bitmap watermark, int x, int y) {
			AddTiledWatermark(watermark, x, y, Color.Transparent, 100);
		}

		/// <summary>
		/// Add tiled watermark image to current image with a set transparent color
		/// </summary>
		/// <param name="filename">Watermark Image</param>
		/// <param name="x">Left Offset</param>
		/// <param name="y">Top Offset</param>
		/// <param name="transparencyColor">Color To Set as Transparent</param>
		public void AddTiledWatermark(string filename, int x, int y, Color transparencyColor) {
			AddTiledWatermark(filename, x, y, transparencyColor, 100);
		}
		/// <summary>
		/// Add tiled watermark image to current image with a set transparent color
		/// </summary>
		/// <param name="watermark">Watermark image</param>
		/// <param name="x">Left Offset</param>
		/// <param name="y">Top Offset</param>
		/// <param name="transparencyColor">Color To Set as Transparent</param>
		public void AddTiledWatermark(Bitmap watermark, int x, int y, Color transparencyColor) {
			AddTiledWatermark(watermark, x, y, transparencyColor, 100);
		}

		/// <summary>
		/// Add tiled watermark image to current image with a set opacity
		/// </summary>
		/// <param name="filename">Watermark image</param>
		/// <param name="x">Left Offset</param>
		/// <param name="y">Top Offset</param>
		/// <param name="opacity">Opacity</param>
		public void AddTiledWatermark(string filename, int x, int y, int opacity) {
			AddTiledWatermark(filename, x, y, Color.Transparent, opacity);
		}
		/// <summary>
		/// Add tiled watermark image to current image with a set opacity
		/// </summary>
		/// <param name="watermark">Watermark image</param>
		/// <param name="x">Left Offset</param>
		/// <param name="y">Top Offset</param>
		/// <param name="opacity">Opacity</param>
		public void AddTiledWatermark(Bitmap watermark, int x, int y, int opacity) {
			AddTiledWatermark(watermark, x, y, Color.Transparent, opacity);
		}

		/// <summary>
		/// Add tiled watermark image to current image with a set transparency color and opacity
		/// </summary>
		/// <param name="filename">Watermark Image</param>
		/// <param name="x">Left Offset</param>
		/// <param name="y">Top Offset</param>
		/// <param name="transparencyColor">Color To Set as Transparent</param>
		/// <param name="opacity">Opacity</param>
		public void AddTiledWatermark(string filename, int x, int y, Color transparencyColor, int opacity) {
			Bitmap watermark = new Bitmap(GetFullPath(filename));
			AddTiledWatermark(watermark, x, y, transparencyColor, opacity);
			watermark.Dispose();
		}
		/// <summary>
		/// Add tiled watermark image to current image with a set transparency color and opacity
		/// </summary>
		/// <param name="watermark">Watermark image</param>
		/// <param name="hspace">Horizontal spacing</param>
		/// <param name="vspace">Vertical spacing</param>
		/// <param name="transparencyColor">Color To Set as Transparent</param>
		/// <param name="opacity">Opacity</param>
		public void AddTiledWatermark(Bitmap watermark, int hspace, int vspace, Color transparencyColor, int opacity) {
			using (Graphics g = Graphics.FromImage(image))
			using (ImageAttributes attributes = GetImageAttributes(transparencyColor, opacity)) {
				for (int y = vspace; y < image.Height; y += watermark.Height + vspace)
					for (int x = hspace; x < image.Width; x += watermark.Width + hspace) {
						Rectangle watermarkRect = new Rectangle(x, y, watermark.Width, watermark.Height);
						g.DrawImage(watermark, watermarkRect, 0, 0, watermark.Width, watermark.Height, GraphicsUnit.Pixel, attributes);
					}
			}
		}

		/// <summary>
		/// Add text to current image
		/// </summary>
		/// <param name="text">String</param>
		/// <param name="posx">Horizontal position</param>
		/// <param name="posy">Vertical position</param>
		/// <param name="font">Font</param>
		/// <param name="color">Color</param>
		public void AddText(string text, string posx, string posy, Font font, Color color) {
			Graphics g = Graphics.FromImage(image);
			g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

			SizeF textSize = g.MeasureString(text, font);
			int x = 0;
			int y = 0;
			switch (posx) {
				case "left":
					x = 0;
					break;
				case "center":
					x = (int)((image.Width - textSize.Width) / 2);
					break;
				case "right":
					x = (int)(image.Width - textSize.Width);
					break;
				default:
					if (posx.EndsWith("%")) {
						x = (int)((image.Width - textSize.Width) * Single.Parse(posx.Replace("%", ""), CultureInfo.InvariantCulture) / 100);
					} else {
						x = Int32.Parse(posx);
						if (x < 0) x = (int)(image.Width - textSize.Width + x);
					}
					break;
			}
			switch (posy) {
				case "top":
					y = 0;
					break;
				case "middle":
					y = (int)((image.Height - textSize.Height) / 2);
					break;
				case "bottom":
					y = (int)(image.Height - textSize.Height);
					break;
				default:
					if (posy.EndsWith("%")) {
						y = (int)((image.Height - textSize.Height) * Single.Parse(posy.Replace("%", ""), CultureInfo.InvariantCulture) / 100);
					} else {
						y = Int32.Parse(posy);
						if (y < 0) y = (int)(image.Height - textSize.Height + y);
					}
					break;
			}
			using (SolidBrush brush = new SolidBrush(color))
				g.DrawString(text, font, brush, x, y);
			g.Dispose();
		}
		/// <summary>
		/// Add text to current image
		/// </summary>
		/// <param name="text">String</param>
		/// <param name="x">Left Offset</param>
		/// <param name="y">Top Offset</param>
		/// <param name="font">Font</param>
		/// <param name="color">Color</param>
		public void AddText(string text, int x, int y, Font font, Color color) {
			using (Graphics g = Graphics.FromImage(image))
			using (SolidBrush brush = new SolidBrush(color)) {
				g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
				g.DrawString(text, font, brush, x, y);
			}
		}

		/// <summary>
		/// Add text with specified format to current image
		/// </summary>
		/// <param name="text">String</param>
		/// <param name="x">Left Offset</param>
		/// <param name="y">Top Offset</param>
		/// <param name="font">Font</param>
		/// <param name="color">Color</param>
		/// <param name="format">Format</param>
		public void AddText(string text, int x, int y, Font font, Color color, StringFormat format) {
			using (Graphics g = Graphics.FromImage(image))
			using (SolidBrush brush = new SolidBrush(color)) {
				g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
				g.DrawString(text, font, brush, x, y, format);
			}
		}

		/// <summary>
		/// Measure text width
		/// </summary>
		/// <param name="text">String</param>
		/// <param name="font">Font</param>
		public int MeasureTextWidth(string text, Font font) {
			Graphics g = Graphics.FromImage(image);
			StringFormat measFormat = new StringFormat();
			RectangleF measRect = new RectangleF(0, 0, image.Width, image.Height);
							
			CharacterRange[] measureRange = {new CharacterRange(0, text.Length)};
			measFormat.SetMeasurableCharacterRanges(measureRange);
			Region[] stringRegion = g.MeasureCharacterRanges(text, font, measRect, measFormat);
			measRect = stringRegion[0].GetBounds(g);
			stringRegion[0].Dispose();
			measFormat.Dispose();
			g.Dispose();

			return (int)(measRect.Right + 1.0f);
		}

		#region Private
		private void ReadExif(Image src, bool keepThumb, bool keepICC) {
			PropertyItem pItem = null;
			int[] propIdList = src.PropertyIdList;
			
			foreach (int i in propIdList) {
				if ((keepThumb) || (i < 0x5012 || i > 0x5019) && (i < 0x501b || i > 0x503b)) {
					if ((keepICC) || i != 0x8773) {
						try {
							pItem = src.GetPropertyItem(i);
						}
						catch {
							pItem = null;
						}

						if (pItem != null) {
							if (exifData.ContainsKey(i)) 
								exifData[i] = pItem;
							else
								exifData.Add(i, pItem);
						}
					}
				}
			}
		}

		private void ResetExifOrientation() {
			if (exifData.ContainsKey(0x0112)) {
				PropertyItem exifTag = (PropertyItem)exifData[0x0112];
				exifTag.Value[0] = 0x01;
				exifData[0x0112] = exifTag;
			}
		}

		private int InRange(int value, int min, int max) {
			return Math.Max(min, Math.Min(max, value));
		}

		private ImageAttributes GetImageAttributes(Color transparencyColor, int opacity) {
			if (opacity < 0) opacity = 0;
			if (opacity > 100) opacity = 100;
			
			float op = (float)opacity/100;

			float[][] colorMatrixElements = {
				new float[] {1, 0, 0, 0, 0},
				new float[] {0, 1, 0, 0, 0},
				new float[] {0, 0, 1, 0, 0},
				new float[] {0, 0, 0, op, 0},
				new float[] {0, 0, 0, 0, 1}
			};

			ColorMatrix colorMatrix = new ColorMatrix(colorMatrixElements);
			ColorMap cmap = new ColorMap();
			cmap.OldColor = transparencyColor;
			cmap.NewColor = Color.Transparent;

			ColorMap[] colorMap = { cmap };
					
			ImageAttributes attributes = new ImageAttributes();
			attributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
			attributes.SetRemapTable(colorMap, ColorAdjustType.Bitmap);
			
			return attributes;
		}

		internal string GetFullPath(string path) {
			string s = path.Length == 0 ? "." : path;
			// A physical path under the application, as Unix writes it, is already full.
			if (s.IndexOf("\\") == -1 && !s.StartsWith(HttpContext.Current.Server.MapPath("~").TrimEnd('/') + "/")) {
				if (s.IndexOf("../") == -1) {
					s = HttpContext.Current.Server.MapPath(s);
				} else {
					string u = HttpContext.Current.Server.MapPath(".");
					string ff = u + Path.DirectorySeparatorChar + s.Replace('/', Path.DirectorySeparatorChar);
					string[] f = ff.Split(new char[]{Path.DirectorySeparatorChar});
					int j = 0;
					s = "";
					for (int i = f.Length - 1; i >= 0; i--) {
						if (f[i] == "..") {
							j++;
						} else {
							if (j == 0) {
								s = f[i] + Path.DirectorySeparatorChar + s;
							} else {
								j--;
							}
						}
					}
				}
			}
			return (s.EndsWith(Path.DirectorySeparatorChar.ToString())) ? s.Substring(0, s.Length-1) : s;
		}

		private void CreateFilePath(string filename) {
			DirectoryInfo info = new DirectoryInfo(new FileInfo(GetFullPath(filename)).DirectoryName);
			
			if (!info.Exists)
				info.Create();
		}

		private int[] CalculateNewSize(int maxWidth, int maxHeight) {
			int newWidth = Width;
			int newHeight = Height;

			if (maxWidth < Width || maxHeight < Height) {
				if (maxWidth >= maxHeight) {
					newWidth = (int)(maxHeight * ((double)Width / Height));
					newHeight = maxHeight;
				} else {
					newWidth = maxWidth;
					newHeight = (int)(maxWidth * ((double)Height / Width));
				}

				if (newWidth > maxWidth) {
					newWidth = maxWidth;
					newHeight = (int)(maxWidth * ((double)Height / Width));
				}
				
				if (newHeight > maxHeight) {
					newWidth = (int)(maxHeight * ((double)Width / Height));
					newHeight = maxHeight;
				}
			}

			return new int[] { newWidth, newHeight };
		}

		private ImageCodecInfo GetEncoderInfo(string mimeType) {
			ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
			for(int j = 0; j < encoders.Length; ++j) {
				if(encoders[j].MimeType == mimeType)
					return encoders[j];
			}
			return null;
		}

		private bool AllowUnmanaged() {
			return SecurityManager.IsGranted(new SecurityPermission(SecurityPermissionFlag.UnmanagedCode));
		}
		#endregion
		
		/// <summary>
		/// Destroy image object
		/// </summary>
		~ImageProcessor() {
			try {
				image.Dispose();
			} catch {}
		}
	}
}

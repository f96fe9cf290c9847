/*
 * Exposes one ImageProcessor per ASP.NET session as SOAP web methods. Every method except Version
 * and ClearSession first runs Validate, which compares a key from the request headers against a
 * key file inside the application folder. Load must run first: it creates the processor and stores
 * it under the session key "DMX_IP". The edit methods change that stored object in place, and the
 * Save methods write it out through Writable, which limits where files may go. Failures come back
 * as strings ("ok", "no access" or an error text) instead of SOAP faults; the size and measure
 * methods return an empty Size or 0.
 */
using System;
using System.Web;
using System.Xml.Serialization;
using System.Web.Services;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace TelmeDor.ImageProcessor
{
    /// <summary>
    /// The namespace URI identifies the SOAP contract, so changing it breaks existing client
    /// proxies.
    /// </summary>
    [WebService(Namespace = "http://www.telmedor.example/services/sip2/",
    Name = "TelmeDor Image Processor Web Service",
    Description = "This webservice can be used to manipulate images located on the server")]
    internal class ImageProcessorWebService : WebService
    {
        [WebMethod(Description = "Returns the version number")]
        public string Version()
        {
            // The result holds an HTML line break, so it is meant for display in a page, not for
            // parsing.
            return String.Format("ImageProcessor {0}<br>ASP.NET {1}", ImageProcessor.Version, Environment.Version);
        }

        /// <summary>
        /// Gate used by nearly every web method: true only when the caller names a key file inside
        /// the application folder and sends a key that appears in that file's text. Any exception,
        /// including a request with no current HttpContext, counts as denied.
        /// </summary>
        private bool Validate()
        {
            try
            {
                HttpRequest req = HttpContext.Current.Request;
                // Request headers are read as HTTP_-prefixed server variables. A missing header
                // becomes an empty string, which then fails the length tests below instead of
                // throwing.
                string SIP_PATH = ((req.ServerVariables["HTTP_SIP_PATH"] != null) ? req.ServerVariables["HTTP_SIP_PATH"].ToString() : "" ),
                    SIP_KEY = ((req.ServerVariables["HTTP_SIP_KEY"] != null) ? req.ServerVariables["HTTP_SIP_KEY"].ToString() : "" );

                // The && chain short-circuits left to right, so InApp rejects a path outside the
                // application folder before File.Exists ever probes it. The key must be exactly 36
                // characters long.
                if (SIP_PATH.Length > 0 && SIP_KEY.Length == 36 && InApp(SIP_PATH) && File.Exists(SIP_PATH)) {
                    // The key file is read whole on every call, so a large key file costs time on
                    // each web method invocation.
                    StreamReader ins = File.OpenText(SIP_PATH);
                    string s = ins.ReadToEnd();
                    ins.Close();

                    // The key only needs to appear somewhere in the file's text, so one file can
                    // hold several accepted keys.
                    return (s.IndexOf(SIP_KEY) > -1);
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Whether a file path lies inside the application's folder, the only place the service
        /// reads its key from and writes images to.
        /// </summary>
        private static bool InApp(string path)
        {
            // The separator is trimmed and then added back once so the prefix test matches whole
            // folder names. For example, with root "C:\site\", the path "C:\site2\a.jpg" fails
            // while "C:\site\a.jpg" passes, and letter case is ignored.
            string root = Path.GetFullPath(HttpContext.Current.Server.MapPath("~")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the file name of an image to save, or throws UnauthorizedAccessException for a
        /// file outside the application's folder.
        /// </summary>
        private static string Writable(ImageProcessor ip, string filename)
        {
            // The name is resolved through the processor before the folder test. A null name skips
            // the test and passes through, and callers then report a caught ArgumentNullException
            // as "Filename is null.".
            if (filename != null && !InApp(ip.GetFullPath(filename)))
                throw new UnauthorizedAccessException();
            return filename;
        }

        /// <summary>
        /// Stateless: it reads the named file directly and never touches the session's processor.
        /// </summary>
        [WebMethod(Description = "Returns the size of the given image")]
        public Size GetImageSize(string filename)
        {
            if (Validate())
            {
                try
                {
                    // The image is opened only to read its dimensions, then disposed so the file
                    // handle is released right away.
                    Image img = Image.FromFile(filename);
                    Size size = img.Size;
                    img.Dispose();
                    return size;
                }
                catch
                {
                    // A file that cannot be opened gives the same empty Size (0×0) as a denied
                    // request, so callers cannot tell the two apart.
                    return new Size();
                }
            }
            else
                return new Size();
        }

        /// <summary>
        /// Reports the current dimensions of the session's processor, which reflect any resize,
        /// fit, crop or rotation done so far.
        /// </summary>
        [WebMethod(EnableSession = true, Description = "Returns the size of the new image")]
        public Size GetSize()
        {
            if (Validate())
            {
                try
                {
                    // Before Load, the session entry is null, so reading Width throws. That
                    // exception is caught and turned into an empty Size.
                    ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
                    return new Size(ip.Width, ip.Height);
                }
                catch { return new Size(); }
            }
            else
                return new Size();
        }

        /// <summary>
        /// Only sets the colour on the processor; nothing is drawn until a later operation uses it.
        /// </summary>
        [WebMethod(EnableSession = true, Description = "Sets the matte color")]
        public string SetMatte(int red, int green, int blue)
        {
            if (Validate())
            {
                ImageProcessor ip;
                try
                {
                    ip = (ImageProcessor)Session["DMX_IP"];
                    // Color.FromArgb throws for a component outside 0–255, and that exception's
                    // text is returned to the caller.
                    ip.Matte = Color.FromArgb(red, green, blue);
                }
                catch (Exception e) { return e.ToString(); }
            }
            else
                return "no access";

            return "ok";
        }

        /// <summary>
        /// Starts a new editing session. autoOrient is passed straight to the processor's
        /// constructor.
        /// </summary>
        [WebMethod(EnableSession = true, Description = "Loads an existing image from a file")]
        public string Load(string filename, bool autoOrient)
        {
            if (Validate())
            {
                ImageProcessor ip;
				
				try
				{
					// The old processor is removed first, so a failed load leaves no stale image
					// behind for later calls to edit.
					Session.Remove("DMX_IP");
					ip = new ImageProcessor(filename, autoOrient);
					// Only stored after the constructor succeeds, so the session never holds a
					// half-built processor.
					Session.Add("DMX_IP", ip);
				}
				catch (OutOfMemoryException)
				{
					// Image loading reports an unsupported or corrupt file as
					// OutOfMemoryException, so that exception is translated into a format message.
					return String.Format("The file '{0}' is not a valid image format or Image Processor does not support the pixel format.", filename);
				}
				catch (FileNotFoundException)
				{
					return String.Format("The file '{0}' could not be found.", filename);
				}
                catch (Exception e) { return e.ToString(); }

                return "ok";
            }
            else
                return "no access";
        }

        /// <summary>
        /// The output format is left to the processor's Save; the typed variants below pick it
        /// explicitly.
        /// </summary>
        [WebMethod(EnableSession = true, Description = "Save image to file")]
        public string Save(string filename)
        {
            if (Validate())
            {
                try
                {
                    ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
					// Writable runs before Save, so a path outside the application folder throws
					// before anything is written.
					ip.Save(Writable(ip, filename));
                }
				catch (ArgumentNullException)
				{
					return "Filename is null.";
				}
				catch (UnauthorizedAccessException)
				{
					// A path rejected by Writable lands here too, so an out-of-folder name gets
					// the same permission message as a real write failure.
					return String.Format("Could not write the file '{0}'. Make sure that ASP.NET does have write permissions in the folder.", filename);
				}
				catch (System.Runtime.InteropServices.ExternalException)
				{
					// File writes that fail inside the drawing library surface as
					// ExternalException, so they get the same permission message.
					return String.Format("Could not write the file '{0}'. Make sure that ASP.NET does have write permissions in the folder.", filename);
				}
				catch (Exception e) { return e.ToString(); }

                return "ok";
            }
            else
                return "no access";
        }

		/// <summary>
		/// quality and saveMetaData go to the processor unchanged; any range rule on quality
		/// belongs to the processor.
		/// </summary>
		[WebMethod(EnableSession = true, Description = "Save image to file as JPEG")]
		public string SaveJPEG(string filename, int quality, bool saveMetaData)
		{
			if (Validate())
			{
                try
				{
					ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
					// The error mapping matches Save: null name, rejected folder, write failure,
					// then any other exception as text.
					ip.SaveJPEG(Writable(ip, filename), quality, saveMetaData);
				}
				catch (ArgumentNullException)
				{
					return "Filename is null.";
				}
				catch (UnauthorizedAccessException)
				{
					return String.Format("Could not write the file '{0}'. Make sure that ASP.NET does have write permissions in the folder.", filename);
				}
				catch (System.Runtime.InteropServices.ExternalException)
				{
					return String.Format("Could not write the file '{0}'. Make sure that ASP.NET does have write permissions in the folder.", filename);
				}
				catch (Exception e) { return e.ToString(); }

                return "ok";
            }
            else
                return "no access";
		}
		
		/// <summary>
		/// Same guard, path check and error mapping as Save, with the format fixed to PNG.
		/// </summary>
		[WebMethod(EnableSession = true, Description = "Save image to file as PNG")]
		public string SavePNG(string filename)
		{
			if (Validate())
			{
                try
				{
					ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
					// Writable must wrap the name here as in the other save methods, or the folder
					// restriction would not apply to PNG output.
					ip.SavePNG(Writable(ip, filename));
				}
				catch (ArgumentNullException)
				{
					return "Filename is null.";
				}
				catch (UnauthorizedAccessException)
				{
					return String.Format("Could not write the file '{0}'. Make sure that ASP.NET does have write permissions in the folder.", filename);
				}
				catch (System.Runtime.InteropServices.ExternalException)
				{
					return String.Format("Could not write the file '{0}'. Make sure that ASP.NET does have write permissions in the folder.", filename);
				}
				catch (System.Exception e) { return e.ToString(); }

                return "ok";
            }
            else
                return "no access";
		}

		/// <summary>
		/// The palette and dither names are matched case-insensitively. Unknown names fall back to
		/// defaults instead of failing. maxColors is passed through unchanged.
		/// </summary>
		[WebMethod(EnableSession = true, Description = "Save image to file as GIF")]
		public string SaveGIF(string filename, string palette, int maxColors, string dither)
		{
			if (Validate())
			{
				ImageProcessor ip;
				Palette pal;
                try
				{
					// A null palette or dither string throws NullReferenceException here, which
					// the final catch returns as text.
					switch (palette.ToLower())
					{
						case "blackwhite":
							pal = Palette.BlackWhite;
							break;
						case "grayscale":
							pal = Palette.Grayscale;
							break;
						case "websafe":
							pal = Palette.WebSafe;
							break;
						default:
							// "adaptive" and any unrecognised name both land here; for example,
							// "Adaptive" and "foo" both give Palette.Adaptive.
							pal = Palette.Adaptive;
							break;
					}
					
					DitherMethod dithm;
					// DitherMethod.Auto is never produced by this mapping: "auto",
					// "floydsteinberg" and unknown names all select FloydSteinberg.
					switch (dither.ToLower())
					{
						case "none":
							dithm = DitherMethod.None;
							break;
						case "jarvisjudiceninke":
							dithm = DitherMethod.JarvisJudiceNinke;
							break;
						case "burkes":
							dithm = DitherMethod.Burkes;
							break;
						case "stucki":
							dithm = DitherMethod.Stucki;
							break;
						case "sierra3":
							dithm = DitherMethod.Sierra3;
							break;
						case "sierra2":
							dithm = DitherMethod.Sierra2;
							break;
						case "sierra24a":
							dithm = DitherMethod.Sierra24A;
							break;
						default:
							dithm = DitherMethod.FloydSteinberg;
							break;
					}
					
					// Both strings are parsed before the session object is read, so a bad name
					// reports its error even when no image is loaded.
					ip = (ImageProcessor)Session["DMX_IP"];
					ip.SaveGIF(Writable(ip, filename), pal, maxColors, dithm);
				}
				catch (ArgumentNullException)
				{
					return "Filename is null.";
				}
				catch (UnauthorizedAccessException)
				{
					return String.Format("Could not write the file '{0}'. Make sure that ASP.NET does have write permissions in the folder.", filename);
				}
				catch (System.Runtime.InteropServices.ExternalException)
				{
					return String.Format("Could not write the file '{0}'. Make sure that ASP.NET does have write permissions in the folder.", filename);
				}
				catch (Exception e) { return e.ToString(); }

                return "ok";
            }
            else
                return "no access";
		}

		/// <summary>
		/// Width, height and keepAspect go to the processor unchanged; any size checks and their
		/// exceptions come from it.
		/// </summary>
		[WebMethod(EnableSession = true, Description = "Resize the image to a specified width and height")]
		public string Resize(int width, int height, bool keepAspect)
		{
			if (Validate())
			{
                try
                {
                    ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
                    // Changes the session's image in place. Later GetSize and save calls see the
                    // new dimensions.
                    ip.Resize(width, height, keepAspect);
                }
                catch (Exception e) { return e.ToString(); }

                return "ok";
            }
            else
                return "no access";
        }

		/// <summary>
		/// Same guard and error-text pattern as Resize, but calls the processor's Fit instead.
		/// </summary>
		[WebMethod(EnableSession = true, Description = "Fit the image to a specified width and height")]
		public string Fit(int width, int height)
		{
			if (Validate())
			{
                try
                {
                    ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
                    ip.Fit(width, height);
                }
                catch (Exception e) { return e.ToString(); }

                return "ok";
            }
            else
                return "no access";
        }

		/// <summary>
		/// The rectangle is passed as given. Rejecting values outside the image is left to the
		/// processor.
		/// </summary>
		[WebMethod(EnableSession = true, Description = "Crop the image to a specified size")]
		public string Crop(int left, int top, int width, int height)
		{
			if (Validate())
			{
                try
                {
                    ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
                    ip.Crop(left, top, width, height);
                }
                catch (Exception e) { return e.ToString(); }
                return "ok";
            }
            else
                return "no access";
        }

		/// <summary>
		/// Each transform from here on follows one pattern: guard, fetch the session processor,
		/// call one method, then return "ok" or the exception text.
		/// </summary>
		[WebMethod(EnableSession = true, Description = "Rotate the image 90 degrees counterclockwise")]
		public string RotateLeft()
		{
			if (Validate())
			{
                try
                {
                    ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
                    ip.RotateLeft();
                }
                catch (Exception e) { return e.ToString(); }
                return "ok";
            }
            else
                return "no access";
        }

		[WebMethod(EnableSession = true, Description = "Rotate the image 90 degrees clockwise")]
		public string RotateRight()
		{
			if (Validate())
			{
                try
                {
                    ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
                    ip.RotateRight();
                }
                catch (Exception e) { return e.ToString(); }
                return "ok";
            }
            else
                return "no access";
        }

		[WebMethod(EnableSession = true, Description = "Flip the image horizontally")]
		public string FlipHorizontal()
		{
			if (Validate())
			{
                try
                {
                    ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
                    ip.FlipHorizontal();
                }
                catch (Exception e) { return e.ToString(); }
                return "ok";
            }
            else
                return "no access";
        }

		[WebMethod(EnableSession = true, Description = "Flip the image vertically")]
		public string FlipVertical()
		{
			if (Validate())
			{
                try
                {
                    ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
                    ip.FlipVertical();
                }
                catch (Exception e) { return e.ToString(); }
                return "ok";
            }
            else
                return "no access";
        }

		[WebMethod(EnableSession = true, Description = "Inverts the image")]
		public string Invert()
		{
			if (Validate())
			{
                try
                {
                    ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
                    ip.Invert();
                }
                catch (Exception e) { return e.ToString(); }
                return "ok";
            }
            else
                return "no access";
        }

		/// <summary>
		/// Without a prior Load, the null session entry makes this return NullReferenceException
		/// text, not "no access".
		/// </summary>
		[WebMethod(EnableSession = true, Description = "Convert image to grayscale")]
		public string GrayScale()
		{
			if (Validate())
			{
                try
                {
                    ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
                    ip.GrayScale();
                }
                catch (Exception e) { return e.ToString(); }
                return "ok";
            }
            else
                return "no access";
        }

		/// <summary>
		/// The value is forwarded as is; its accepted range is set by the processor's Brightness.
		/// </summary>
		[WebMethod(EnableSession = true, Description = "Change the brightness of the image")]
		public string ChangeBrightness(int brightness)
		{
			if (Validate())
			{
                try
                {
                    ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
                    ip.Brightness(brightness);
                }
                catch (Exception e) { return e.ToString(); }
                return "ok";
            }
            else
                return "no access";
		}

		[WebMethod(EnableSession = true, Description = "Change the contrast of the image")]
		public string Contrast(int contrast)
		{
			if (Validate())
			{
                try
                {
                    ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
                    ip.Contrast(contrast);
                }
                catch (Exception e) { return e.ToString(); }
                return "ok";
            }
            else
                return "no access";
		}

		/// <summary>
		/// The three channel values are packed into an opaque Color, and values outside 0–255 fail
		/// in FromArgb before the processor is reached.
		/// </summary>
		[WebMethod(EnableSession = true, Description = "Change the color values per color channel")]
		public string Colorize(int red, int green, int blue)
		{
			if (Validate())
			{
                try
                {
                    ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
                    ip.Colorize(Color.FromArgb(red, green, blue));
                }
                catch (Exception e) { return e.ToString(); }
                return "ok";
            }
            else
                return "no access";
		}

		/// <summary>
		/// Smooth, GaussianBlur and Sharpen each pass the weight straight through to the processor.
		/// </summary>
		[WebMethod(EnableSession = true, Description = "Smooths the image")]
		public string Smooth(int weight)
		{
			if (Validate())
			{
                try
                {
                    ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
                    ip.Smooth(weight);
                }
                catch (Exception e) { return e.ToString(); }
                return "ok";
            }
            else
                return "no access";
		}

		[WebMethod(EnableSession = true, Description = "Blur the image using gaussianblur")]
		public string GaussianBlur(int weight)
		{
			if (Validate())
			{
                try
                {
                    ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
                    ip.GaussianBlur(weight);
                }
                catch (Exception e) { return e.ToString(); }
                return "ok";
            }
            else
                return "no access";
		}

		[WebMethod(EnableSession = true, Description = "Sharpen the image")]
		public string Sharpen(int weight)
		{
			if (Validate())
			{
                try
                {
                    ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
                    ip.Sharpen(weight);
                }
                catch (Exception e) { return e.ToString(); }
                return "ok";
            }
            else
                return "no access";
		}

		/// <summary>
		/// filename names the watermark image to read, not an output file, and is not limited by
		/// Writable.
		/// </summary>
		[WebMethod(EnableSession = true, Description = "Add a watermark to the image")]
		public string AddWatermark(string filename, int x, int y, int alpha, int red, int green, int blue, int opacity)
		{
			if (Validate())
			{
				try
				{
					// The colour is built before the session is read, so bad channel values fail
					// even when no image is loaded.
					Color c = Color.FromArgb(alpha, red, green, blue);
					ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
					ip.AddWatermark(filename, x, y, c, opacity);
				}
				catch (OutOfMemoryException)
				{
					return String.Format("The file '{0}' is not a valid image format or Image Processor does not support the pixel format.", filename);
				}
				catch (FileNotFoundException)
				{
					return String.Format("The file '{0}' could not be found.", filename);
				}
                catch (Exception e) { return e.ToString(); }
                return "ok";
            }
            else
                return "no access";
        }

		/// <summary>
		/// Same colour and file handling as AddWatermark; only placement differs, chosen by the
		/// processor's method.
		/// </summary>
		[WebMethod(EnableSession = true, Description = "Add a watermark to the image, watermark will be stretched to cover the whole image")]
		public string AddStretchedWatermark(string filename, int alpha, int red, int green, int blue, int opacity)
		{
			if (Validate())
			{
				try
				{
					Color c = Color.FromArgb(alpha, red, green, blue);
					ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
					ip.AddStretchedWatermark(filename, c, opacity);
				}
				catch (OutOfMemoryException)
				{
					return String.Format("The file '{0}' is not a valid image format or Image Processor does not support the pixel format.", filename);
				}
				catch (FileNotFoundException)
				{
					return String.Format("The file '{0}' could not be found.", filename);
				}
                catch (Exception e) { return e.ToString(); }
                return "ok";
            }
            else
                return "no access";
        }

		/// <summary>
		/// hspace and vspace are the gaps between tiles, passed through unchanged.
		/// </summary>
		[WebMethod(EnableSession = true, Description = "Add a watermark to the image, watermark will be tiled with specified spacing")]
		public string AddTiledWatermark(string filename, int hspace, int vspace, int alpha, int red, int green, int blue, int opacity)
		{
			if (Validate())
			{
				try
				{
					Color c = Color.FromArgb(alpha, red, green, blue);
					ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
					ip.AddTiledWatermark(filename, hspace, vspace, c, opacity);
				}
				catch (OutOfMemoryException)
				{
					return String.Format("The file '{0}' is not a valid image format or Image Processor does not support the pixel format.", filename);
				}
				catch (FileNotFoundException)
				{
					return String.Format("The file '{0}' could not be found.", filename);
				}
                catch (Exception e) { return e.ToString(); }
                return "ok";
            }
            else
                return "no access";
        }

		/// <summary>
		/// fontSize is in pixels because the Font is created with GraphicsUnit.Pixel, not points.
		/// </summary>
		[WebMethod(EnableSession = true, Description = "Add text to the image")]
		public string AddText(string text, int x, int y, string fontFamily, int fontSize, int alpha, int red, int green, int blue, bool bold, bool italic, bool underline)
		{
			if (Validate())
			{
				try
				{
					// The style flags are OR-ed together; for example, bold and underline give
					// Bold | Underline, and all false leaves Regular.
					FontStyle fs = FontStyle.Regular;
					if (bold)
						fs |= FontStyle.Bold;
					if (italic)
						fs |= FontStyle.Italic;
					if (underline)
						fs |= FontStyle.Underline;
					
					Color c = Color.FromArgb(alpha, red, green, blue);
					ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
					// The font is disposed as soon as AddText returns.
					using (Font f = new Font(fontFamily, fontSize, fs, GraphicsUnit.Pixel))
						ip.AddText(text, x, y, f, c);
				}
                catch (Exception e) { return e.ToString(); }
                return "ok";
            }
            else
                return "no access";
        }

		/// <summary>
		/// Uses the same pixel-unit font as AddText, so the measured width matches text drawn at
		/// that size.
		/// </summary>
		[WebMethod(EnableSession = true, Description = "Return the width of a text with a specified font")]
		public int MeasureTextWidth(string text, string fontFamily, int fontSize)
		{
			if (Validate())
			{
				try
				{
					ImageProcessor ip = (ImageProcessor)Session["DMX_IP"];
					// Returning inside the using block still disposes the font. Any failure,
					// including no loaded image, gives 0, which cannot be told apart from a zero
					// width.
					using (Font f = new Font(fontFamily, fontSize, GraphicsUnit.Pixel))
						return ip.MeasureTextWidth(text, f);
				}
                catch { return 0; }
            }
            else
                return 0;
		}

        /// <summary>
        /// Runs without Validate and simply drops the session's processor. Every edit call
        /// afterwards fails until Load runs again.
        /// </summary>
        [WebMethod(EnableSession = true, Description = "Clear the used session")]
		public void ClearSession()
		{
			Session.Remove("DMX_IP");
		}
	}
}

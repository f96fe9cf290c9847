/*
 * Exposes image actions to option steps. One reads a file's size, one loads a file into a named
 * per-request image, and the rest look that image up by their instance option and change it in
 * place until Save writes it. Load must run earlier in the same request under the name that later
 * actions pass as instance, since ImageProcessor.Get only returns what Create stored. Sizes and
 * positions go through the wrapper's Calculate methods, so they accept pixels, percentages,
 * negative values counted from the far edge and, for positions, edge or center keywords.
 */
using TelmeDor.ServerConnect.Imaging;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.IO;

namespace TelmeDor.ServerConnect.Module
{
    using ImageProcessor = TelmeDor.ServerConnect.Imaging.ImageProcessor;
    public static class ImageModule
    {

        /// <summary>
        /// Opens the file only to read its dimensions and disposes it at once, so no instance is
        /// created and the file is not kept open.
        /// </summary>
        [Option("path", parse = true, required = true)]
        public static JToken GetImageSize(JObject options)
        {
            var size = new JObject();
            using (var img = Image.FromFile(PathHelper.ToFullPath((string)options["path"])))
            {
                size["width"] = img.Width;
                size["height"] = img.Height;
            }
            return size;

        }

        /// <summary>
        /// Registers the image under name, which comes from the caller rather than from options,
        /// and later actions must pass that name as instance. The returned width and height are
        /// read after the optional AutoOrient, so they describe the image that later actions will
        /// see.
        /// </summary>
        [Option("path", parse = true, required = true)]
        [Option("autoOrient", parse = true, defaultValue = false)]
        public static JToken Load(JObject options, string name)
        {
            var path = PathHelper.ToFullPath((string)options["path"]);
            var instance = ImageProcessor.Create(name, path);            
            if ((bool)options["autoOrient"])
            {
                instance.Processor.AutoOrient();
            }
            var info = new JObject();
            info.Add("width", instance.Width);
            info.Add("height", instance.Height);
            return info;
        }

        [Option("instance", required = true)]
        [Option("path", parse = true, required = true)]
        [Option("format", parse = true)]
        [Option("template", parse = true, defaultValue = "{name}{ext}")]
        [Option("overwrite", parse = true, defaultValue = false)]
        [Option("createPath", parse = true, defaultValue = true)]
        [Option("background", parse = true, defaultValue = "#FFFFFF")]
        [Option("quality", parse = true, defaultValue = 75)]
        public static JToken Save(JObject options)
        {
            // path is a folder: it is created when missing if createPath is true, and otherwise
            // the save fails.
            var path = PathHelper.ToFullPath((string)options["path"]);
            if (!Directory.Exists(path))
            {
                if ((bool)options["createPath"])
                {
                    Directory.CreateDirectory(path);
                }
                else
                {
                    throw new Exception("Path doesn't exists.");
                }
            }
            var instance = ImageProcessor.Get((string)options["instance"]);            
            // The saved file keeps the loaded image's file name, so loading uploads/photo.jpg and
            // saving to thumbs gives thumbs/photo.jpg before the template applies.
            path = Path.Combine(path, Path.GetFileName(instance.Path));
            // With format empty or "auto" the format is the extension without its dot, so
            // photo.JPG gives "JPG", which the switch below lower-cases.
            if (string.IsNullOrEmpty((string)options["format"]) || (string)options["format"] == "auto")
            {
                options["format"] = Path.GetExtension(path).Substring(1);
            }
            // The template rewrites only the file name: "{name}_small{ext}" turns thumbs/photo.jpg
            // into thumbs/photo_small.jpg.
            if (!string.IsNullOrEmpty((string)options["template"]))
            {
                path = Extensions.TemplatePath(options["template"], path);
            }
            // An existing file is deleted when overwrite is true; otherwise the first free name,
            // such as photo_1.jpg, is used.
            if (File.Exists(path)) //File exists
            {
                if ((bool)options["overwrite"]) //Setting is set, delete file.
                {
                    File.Delete(path);
                }
                else //Overwrite is not active, modify path
                {
                    path = Extensions.UniqFileName(path);
                }
            }
            // format only picks the encoder; the extension in path is not changed to match it.
            switch (((string)options["format"]).ToLower())
            {
                case "jpg":
                case "jpeg":
                    // Only the JPEG branch sets Matte, from the background option, before saving
                    // with the quality option.
                    instance.Processor.Matte = ColorTranslator.FromHtml((string)options["background"]);
                    instance.Processor.SaveJPEG(path, (int)options["quality"], false);
                    break;
                case "png":
                    instance.Processor.SavePNG(path);
                    break;
                case "gif":
                    instance.Processor.SaveGIF(path);
                    break;
                default:
                    throw new Exception($"Format {options["format"]} is not supported by the image module.");
            }
            return new JValue(PathHelper.ToAppPath(path));
        }        

        [Option("instance", required = true)]
        [Option("width", parse = true, defaultValue = "auto")]
        [Option("height", parse = true, defaultValue = "auto")]
        [Option("upscale", parse = true, defaultValue = false)]
        public static JToken Resize(JObject options)
        {
            var instance = ImageProcessor.Get((string)options["instance"]);
            int width = 0, height = 0;
            // When both sides are auto, the image is left as it is and null is returned instead of
            // a size.
            if ((string)options["width"] == "auto" && (string)options["height"] == "auto")
            {
                return null;
            }
            else if ((string)options["width"] == "auto")
            {
                height = instance.CalculateHeight(options["height"]);
                // A side given as auto keeps the aspect ratio: an 800x600 image with height "50%"
                // gets height 300 and width (int)(800 * 300 / 600.0) = 400, with the result
                // truncated.
                width = (int)(instance.Width * ((double)height / instance.Height));
            }
            else if ((string)options["height"] == "auto")
            {
                width = instance.CalculateWidth(options["width"]);
                height = (int)(instance.Height * ((double)width / instance.Width));
            }
            else
            {
                width = instance.CalculateWidth(options["width"]);
                height = instance.CalculateHeight(options["height"]);
            }
            // A zero side, for example from a value that CalculateWidth could not parse, skips the
            // resize with a warning, but the array of computed sizes is still returned.
            if (width == 0 || height == 0)
            {
                App.Warn("Image resize had invalid width({0}) / height({1}).", width, height);
                return new JArray(width, height);
            }
            // Without upscale the resize is skipped when either side would grow, and the computed
            // sizes are still returned, so the result does not show whether the image changed.
            if (!(bool)options["upscale"])
            {
                if (width > instance.Width || height > instance.Height)
                {
                    App.Info("Did no image resize, new size is bigger then original and upscale is set to false.");
                    return new JArray(width, height);
                }
            }
            instance.Processor.Resize(width, height);
            return new JArray(width, height);
        }

        [Option("instance", required = true)]
        [Option("x", parse = true, required = true)]
        [Option("y", parse = true, required = true)]
        [Option("width", parse = true, required = true)]
        [Option("height", parse = true, required = true)]
        public static JToken Crop(JObject options)
        {
            var instance = ImageProcessor.Get((string)options["instance"]);
            // Width and height are computed first because CalculateX and CalculateY need them for
            // center, right and percentage offsets: on an 800-wide image, width "50%" gives 400
            // and x "center" gives 200.
            int width = instance.CalculateWidth(options["width"]);
            int height = instance.CalculateHeight(options["height"]);
            int x = instance.CalculateX(options["x"], width);
            int y = instance.CalculateY(options["y"], height);
            // Later actions see the cropped size, since Width and Height read the processor's
            // current dimensions.
            instance.Processor.Crop(x, y, width, height);
            return null;
        }

        [Option("instance", required = true)]
        [Option("path", parse = true, required = true)]
        [Option("x", parse = true, required = true)]
        [Option("y", parse = true, required = true)]
        public static JToken Watermark(JObject options)
        {
            var instance = ImageProcessor.Get((string)options["instance"]);
            // The watermark is placed by its own size, so x "right" puts its right edge at the
            // image's right edge; it is disposed once AddWatermark returns.
            using (var watermark = Image.FromFile(PathHelper.ToFullPath((string)options["path"])))
            {
                int x = instance.CalculateX(options["x"], watermark.Width);
                int y = instance.CalculateY(options["y"], watermark.Height);
                instance.Processor.AddWatermark((Bitmap)watermark, x, y);
            }
            return null;
        }

        [Option("instance", required = true)]
        [Option("x", parse = true, required = true)]
        [Option("y", parse = true, required = true)]
        [Option("text", parse = true, required = true)]
        [Option("font", parse = true, defaultValue = "Verdana")]
        [Option("size", parse = true, defaultValue = 24)]
        [Option("color", parse = true, defaultValue = "#ffffff")]
        public static JToken Text(JObject options)
        {
            var instance = ImageProcessor.Get((string)options["instance"]);
            var text = (string)options["text"];
            var font = App.LoadFont((string)options["font"], (float)options["size"]);
            SizeF size;
            // The text is measured with a Graphics on the loaded bitmap, and the size is truncated
            // to whole pixels for positioning: on an 800-wide image, a 200.7-wide text with x
            // "right" starts at 600.
            using (var g = Graphics.FromImage(instance.Processor.Bitmap))
            {
                size = g.MeasureString(text, font);
            }
            var x = instance.CalculateX(options["x"], (int)size.Width);
            var y = instance.CalculateY(options["y"], (int)size.Height);
            var color = ColorTranslator.FromHtml((string)options["color"]);
            instance.Processor.AddText(text, x, y, font, color);
            return null;
        }

        [Option("instance", required = true)]
        [Option("path", parse = true, required = true)]
        [Option("padding", parse = true, defaultValue = 0)]
        public static JToken Tiled(JObject options)
        {
            var instance = ImageProcessor.Get((string)options["instance"]);
            // The one padding value is passed twice to AddTiledWatermark.
            var padding = (int)options["padding"];
            using (var watermark = Image.FromFile(PathHelper.ToFullPath((string)options["path"])))
                instance.Processor.AddTiledWatermark((Bitmap)watermark, padding, padding);
            return null;
        }

        [Option("instance", required = true)]
        [Option("horizontal", parse = true, defaultValue = false)]
        [Option("vertical", parse = true, defaultValue = false)]
        public static JToken Flip(JObject options)
        {
            var instance = ImageProcessor.Get((string)options["instance"]);
            var horizontal = (bool)options["horizontal"];
            var vertical = (bool)options["vertical"];
            // Setting both flags calls FlipBoth rather than two single flips, and setting neither
            // leaves the image unchanged.
            if (horizontal && vertical)
            {
                instance.Processor.FlipBoth();
            }
            else if (horizontal)
            {
                instance.Processor.FlipHorizontal();
            }
            else if (vertical)
            {
                instance.Processor.FlipVertical();
            }
            return null;
        }

        [Option("instance", required = true)]
        public static JToken RotateLeft(JObject options)
        {
            var instance = ImageProcessor.Get((string)options["instance"]);
            // Rotations change the image in place, and later Calculate calls read its current
            // Width and Height.
            instance.Processor.RotateLeft();
            return null;
        }

        [Option("instance", required = true)]
        public static JToken RotateRight(JObject options)
        {
            var instance = ImageProcessor.Get((string)options["instance"]);
            instance.Processor.RotateRight();
            return null;
        }

        [Option("instance", required = true)]
        public static JToken Smooth(JObject options)
        {
            var instance = ImageProcessor.Get((string)options["instance"]);
            // Each filter action from here on takes only instance, changes the loaded image in
            // place and returns null, so its effect shows only in later actions and in the saved
            // file.
            instance.Processor.Smooth();
            return null;
        }

        [Option("instance", required = true)]
        public static JToken Blur(JObject options)
        {
            var instance = ImageProcessor.Get((string)options["instance"]);
            instance.Processor.GaussianBlur();
            return null;
        }

        [Option("instance", required = true)]
        public static JToken Sharpen(JObject options)
        {
            var instance = ImageProcessor.Get((string)options["instance"]);
            instance.Processor.Sharpen();
            return null;
        }

        [Option("instance", required = true)]
        public static JToken MeanRemoval(JObject options)
        {
            var instance = ImageProcessor.Get((string)options["instance"]);
            instance.Processor.MeanRemoval();
            return null;
        }

        [Option("instance", required = true)]
        public static JToken Emboss(JObject options)
        {
            var instance = ImageProcessor.Get((string)options["instance"]);
            instance.Processor.Emboss();
            return null;
        }

        [Option("instance", required = true)]
        public static JToken EdgeDetect(JObject options)
        {
            var instance = ImageProcessor.Get((string)options["instance"]);
            instance.Processor.EdgeDetect();
            return null;
        }

        [Option("instance", required = true)]
        public static JToken GrayScale(JObject options)
        {
            var instance = ImageProcessor.Get((string)options["instance"]);
            instance.Processor.GrayScale();
            return null;
        }

        [Option("instance", required = true)]
        public static JToken Sepia(JObject options)
        {
            var instance = ImageProcessor.Get((string)options["instance"]);
            instance.Processor.Sepia();
            return null;
        }

        [Option("instance", required = true)]
        public static JToken Invert(JObject options)
        {
            var instance = ImageProcessor.Get((string)options["instance"]);
            instance.Processor.Invert();
            return null;
        }
    }
}

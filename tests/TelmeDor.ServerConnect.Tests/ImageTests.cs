// Image jobs (part 008 over 001) through action files, and the image processor web service (ASMX),
// checked by reading pixels of the saved results.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelmeDor.ServerConnect.Tests
{
    /// <summary>
    /// Joins the "site" collection, so xunit passes the one shared Site fixture into the
    /// constructor. Every test in the collection works against the same running server and web
    /// root, and the tests in it run one after another.
    /// </summary>
    [Collection("site")]
    public class ImageTests
    {
        /// <summary>
        /// These are pure colours, so pixels read back from lossless outputs can be compared
        /// against them with tolerance 0. FromArgb with three arguments gives an alpha of 255.
        /// </summary>
        static readonly Color Red = Color.FromArgb(255, 0, 0), Blue = Color.FromArgb(0, 0, 255), Green = Color.FromArgb(0, 255, 0);
        readonly Site site;

        /// <summary>
        /// xunit builds a new instance for each test, so this runs before every test. Each file
        /// below is rewritten or overwritten with the same content each time.
        /// </summary>
        public ImageTests(Site site)
        {
            this.site = site;
            Directory.CreateDirectory(site.PhysicalPath("img"));
            // Builds a 40x20 image with red at x 0–19 and blue at x 20–39. Tests sample x=5 for
            // red and x=35 for blue, well away from the edge at x=20.
            using (var bmp = new Bitmap(40, 20))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.FillRectangle(new SolidBrush(Red), 0, 0, 20, 20);
                    g.FillRectangle(new SolidBrush(Blue), 20, 0, 20, 20);
                }
                // a.png is lossless and holds exact colours. Most tests start from this file.
                bmp.Save(site.PhysicalPath("img/a.png"), ImageFormat.Png);
                // The JPEG is kept in memory so the segment below can be spliced into its bytes
                // before anything is written to disk.
                var jpeg = new MemoryStream();
                bmp.Save(jpeg, ImageFormat.Jpeg);
                // An EXIF segment (little-endian TIFF) with orientation 6 (rotate 90 degrees clockwise) after SOI.
                byte[] exif = { 0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, (byte)'I', (byte)'I', 0x2A, 0, 8, 0, 0, 0,
                    1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, 6, 0, 0, 0, 0, 0, 0, 0 };
                byte[] bytes = jpeg.ToArray();
                // Take(2) keeps the first two bytes ahead of the inserted segment, and the rest of
                // the JPEG follows unchanged. The stored pixels stay 40x20, so only a loader that
                // honours the orientation reports 20x40.
                File.WriteAllBytes(site.PhysicalPath("img/rotated.jpg"), bytes.Take(2).Concat(exif).Concat(bytes.Skip(2)).ToArray());
            }
            // This 4x4 solid green mark is the watermark in both the action-file and web-service
            // tests.
            using (var mark = new Bitmap(4, 4))
            {
                using (var g = Graphics.FromImage(mark)) g.Clear(Green);
                mark.Save(site.PhysicalPath("img/mark.png"), ImageFormat.Png);
            }
            Directory.CreateDirectory(site.PhysicalPath("dmxConnect/Fonts"));
            // Passing true allows the overwrite, which matters because the file already exists
            // from the previous test's constructor. The text step later names this font by its
            // file name, "DejaVuSans.ttf".
            File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", site.PhysicalPath("dmxConnect/Fonts/DejaVuSans.ttf"), true);
        }

        /// <summary>
        /// Fixes the module to "image" and leaves output at true, so each step's result appears in
        /// the reply under the step's name.
        /// </summary>
        static string Step(string name, string action, object options) => Site.Step(name, "image", action, options);

        /// <summary>Loads img/a.png, runs the image steps on it, saves it and returns the saved file as a bitmap.</summary>
        Bitmap Process(string name, string format, params string[] steps)
        {
            // Every chain begins by loading a.png into the instance "img". The steps passed in
            // refer to that instance by the same name.
            var all = new List<string> { Step("img", "load", new { path = "/img/a.png" }) };
            all.AddRange(steps);
            // With name "half" and format "png", the template gives a-half.png under /img/out,
            // which is what the next line asserts. Overwrite lets a later run replace the file.
            all.Add(Step("saved", "save", new { instance = "img", path = "/img/out", format, template = "{name}-" + name + "." + format, overwrite = true }));
            // Each name gets its own action file, image/<name>.json, so chains with different
            // names don't share a file.
            var reply = site.GetJson(site.Action("image/" + name, "[" + string.Join(",", all) + "]"));
            Assert.Equal($"/img/out/a-{name}.{format}", (string)reply["saved"]);
            // The Bitmap is built over a copy of the file's bytes, so the saved file is not held
            // open by the bitmap. The caller disposes the returned bitmap.
            return new Bitmap(new MemoryStream(File.ReadAllBytes(site.PhysicalPath($"img/out/a-{name}.{format}"))));
        }

        /// <summary>
        /// Compares R, G and B separately and ignores alpha. For example, expected (255,0,0)
        /// against actual (230,20,10) gives differences of 25, 20 and 10, all within the default
        /// 40.
        /// </summary>
        static void Near(Color expected, Color actual, int tolerance = 40) =>
            Assert.True(Math.Abs(expected.R - actual.R) <= tolerance && Math.Abs(expected.G - actual.G) <= tolerance && Math.Abs(expected.B - actual.B) <= tolerance,
                $"expected {expected}, got {actual}");

        [Fact]
        public void SizeLoadAutoOrientAndSaveFormats()
        {
            // The five steps run in order in one request: a size read straight from the file, a
            // plain load, an oriented load, then two saves of the oriented image to the same
            // nested folder without overwrite.
            var reply = site.GetJson(site.Action("image/load", "[" + Step("size", "getImageSize", new { path = "/img/a.png" }) + ","
                + Step("plain", "load", new { path = "/img/rotated.jpg" }) + "," + Step("oriented", "load", new { path = "/img/rotated.jpg", autoOrient = true }) + ","
                + Step("first", "save", new { instance = "oriented", path = "/img/new/deeper", format = "png" }) + ","
                + Step("second", "save", new { instance = "oriented", path = "/img/new/deeper", format = "png" }) + "]"));
            // JToken.EqualityComparer compares structure, so the order of the width and height
            // keys does not matter.
            Assert.Equal(JObject.Parse(@"{""width"": 40, ""height"": 20}"), reply["size"], JToken.EqualityComparer);
            Assert.Equal(JObject.Parse(@"{""width"": 40, ""height"": 20}"), reply["plain"], JToken.EqualityComparer);
            // Orientation 6 turns the image a quarter turn, which swaps 40x20 into 20x40.
            Assert.Equal(JObject.Parse(@"{""width"": 20, ""height"": 40}"), reply["oriented"], JToken.EqualityComparer);
            Assert.Equal("/img/new/deeper/rotated.jpg", (string)reply["first"]);
            // The second save of the same name gets a _1 suffix rather than replacing the first,
            // because neither save asks to overwrite.
            Assert.Equal("/img/new/deeper/rotated_1.jpg", (string)reply["second"]);

            // JPEG is lossy, so it is checked with the default tolerance, while the GIF is checked
            // exactly.
            using (var jpg = Process("jpg", "jpg")) { Near(Red, jpg.GetPixel(5, 10)); Near(Blue, jpg.GetPixel(35, 10)); }
            using (var gif = Process("gif", "gif")) { Near(Red, gif.GetPixel(5, 10), 0); Near(Blue, gif.GetPixel(35, 10), 0); }
        }

        [Fact]
        public void ResizeCropFlipAndRotate()
        {
            // 50% of width 40 gives 20. With no height given, the 2:1 aspect ratio gives a height
            // of 10.
            using (var half = Process("half", "png", Step("r", "resize", new { instance = "img", width = "50%" }))) Assert.Equal(new Size(20, 10), half.Size);
            // Without upscale, a target larger than the 40x20 source leaves the size unchanged.
            using (var same = Process("noupscale", "png", Step("r", "resize", new { instance = "img", width = 80, height = 40 }))) Assert.Equal(new Size(40, 20), same.Size);
            // With upscale, width 10 and 25% of height 20 (which is 5) are both taken as given,
            // giving 10x5.
            using (var both = Process("both", "png", Step("r", "resize", new { instance = "img", width = 10, height = "25%", upscale = true }))) Assert.Equal(new Size(10, 5), both.Size);
            // Width 50% of 40 is 20, centred on x 10–29; height 10, set in the middle, is y 5–14.
            // So crop x 0–9 comes from red and crop x 10–19 from blue.
            using (var crop = Process("crop", "png", Step("c", "crop", new { instance = "img", x = "center", y = "middle", width = "50%", height = 10 })))
            {
                Assert.Equal(new Size(20, 10), crop.Size);
                Near(Red, crop.GetPixel(2, 5), 0);
                Near(Blue, crop.GetPixel(17, 5), 0);
            }
            // A horizontal flip moves blue into the left half.
            using (var flip = Process("flip", "png", Step("f", "flip", new { instance = "img", horizontal = true }))) Near(Blue, flip.GetPixel(5, 10), 0);
            // A left turn makes the image 20x40 and brings the original right (blue) side to the
            // top.
            using (var left = Process("left", "png", Step("r", "rotateLeft", new { instance = "img" })))
            {
                Assert.Equal(new Size(20, 40), left.Size);
                Near(Blue, left.GetPixel(10, 5), 0);
            }
            // A right turn brings the red left side to the top instead.
            using (var right = Process("right", "png", Step("r", "rotateRight", new { instance = "img" }))) Near(Red, right.GetPixel(10, 5), 0);
        }

        [Fact]
        public void WatermarksAndText()
        {
            // Placed right and bottom, the 4x4 mark covers x 36–39 and y 16–19. Pixel (30,10) lies
            // outside the mark and stays blue.
            using (var mark = Process("mark", "png", Step("w", "watermark", new { instance = "img", path = "/img/mark.png", x = "right", y = "bottom" })))
            {
                Near(Green, mark.GetPixel(38, 18), 0);
                Near(Blue, mark.GetPixel(30, 10), 0);
            }
            using (var tiled = Process("tiled", "png", Step("t", "tiled", new { instance = "img", path = "/img/mark.png" }))) Near(Green, tiled.GetPixel(30, 15), 0);
            // libgdiplus draws a font loaded from a file as boxes at the glyphs' place, and now and then
            // (several times in a row, mostly in a process's first text draws) draws nothing, since it
            // finds no line metrics for such a font; so a number of tries are allowed.
            bool drawn = false;
            // Makes up to 20 tries and stops at the first one that leaves green pixels. Each try
            // overwrites a-text.png.
            for (int i = 0; i < 20 && !drawn; i++)
                using (var text = Process("text", "png", Step("t", "text", new { instance = "img", text = "H", x = "right", y = "bottom", font = "DejaVuSans.ttf", size = 8, color = "#00ff00" })))
                {
                    // Collects every pixel whose green channel is above 200. The red and blue
                    // source pixels both have G 0, so only drawn text can qualify.
                    var green = Enumerable.Range(0, 40).SelectMany(x => Enumerable.Range(0, 20).Where(y => text.GetPixel(x, y).G > 200).Select(y => new Point(x, y))).ToList();
                    drawn = green.Count > 0;
                    // Any green pixel must fall in the bottom-right region. Assert.All passes on
                    // an empty list, so a try that draws nothing only sets drawn to false.
                    Assert.All(green, p => Assert.True(p.X >= 25 && p.Y >= 5, p.ToString()));
                }
            // This fails only when all 20 tries drew nothing.
            Assert.True(drawn);
        }

        [Fact]
        public void Filters()
        {
            // Each filter step gets only its instance, and the output file is named after the
            // action.
            Bitmap Filter(string action) => Process(action, "png", Step("f", action, new { instance = "img" }));
            // Red must map to equal channels that are not black.
            using (var gray = Filter("grayScale")) { var c = gray.GetPixel(5, 10); Assert.True(c.R == c.G && c.G == c.B && c.R > 0, c.ToString()); }
            // At a blue pixel, sepia must give R ≥ G ≥ B.
            using (var sepia = Filter("sepia")) { var c = sepia.GetPixel(35, 10); Assert.True(c.R >= c.G && c.G >= c.B && c.R > 0, c.ToString()); }
            using (var invert = Filter("invert")) Near(Color.FromArgb(0, 255, 255), invert.GetPixel(5, 10), 0);
            foreach (string blur in new[] { "smooth", "blur" })
                using (var image = Filter(blur)) { var c = image.GetPixel(20, 10); Assert.True(c.R > 0 && c.B > 0, blur + " " + c); Near(Red, image.GetPixel(5, 10), 0); }
            // Sharpening shows on an edge that a blur made soft.
            using (var soft = Process("soft", "png", Step("b", "blur", new { instance = "img" })))
                foreach (string sharpen in new[] { "sharpen", "meanRemoval" })
                    using (var image = Process(sharpen, "png", Step("b", "blur", new { instance = "img" }), Step("s", sharpen, new { instance = "img" })))
                    {
                        Near(Red, image.GetPixel(5, 10), 0);
                        // The blurred-only image is the baseline, and sharpening must push blue
                        // back up at the edge column.
                        Assert.True(image.GetPixel(20, 10).B > soft.GetPixel(20, 10).B, sharpen + image.GetPixel(20, 10));
                    }
            // Edge detection finds edges between rows, so the image is turned first.
            using (var edges = Process("edgeDetect", "png", Step("r", "rotateLeft", new { instance = "img" }), Step("e", "edgeDetect", new { instance = "img" })))
            {
                // After the left turn, blue fills y 0–19 and red fills y 20–39. (10,5) is inside
                // the blue area, and (10,20) is the first red row at the boundary.
                var flat = edges.GetPixel(10, 5);
                Assert.True(flat.R == flat.G && flat.G == flat.B, flat.ToString());
                Assert.NotEqual(flat, edges.GetPixel(10, 20));
            }
            // Over flat red, emboss must give a grey pixel.
            using (var emboss = Filter("emboss")) { var c = emboss.GetPixel(5, 10); Assert.True(c.R == c.G && c.G == c.B, c.ToString()); }
        }

        [Fact]
        public void WebServiceNeedsTheKeyThenEditsInOneSession()
        {
            // A fresh key for each run. The key file sits inside the web root and holds the key
            // after "keys: ".
            string key = Guid.NewGuid().ToString(), keyPath = site.PhysicalPath("img/sip.key");
            File.WriteAllText(keyPath, "keys: " + key);
            // Captured by Call, so flipping this value changes every later request.
            bool withHeaders = false;
            // One client with one cookie container, so cookies the service sets are sent back on
            // later calls. That lets edits build on the image loaded earlier.
            var client = Site.Client();
            string Call(string method, params string[] args)
            {
                // Arguments are read as name/value pairs, and a trailing unpaired argument is
                // dropped.
                var request = new HttpRequestMessage(HttpMethod.Post, site.Url("/dmxConnect/ImageProcessor.asmx/" + method))
                {
                    Content = new FormUrlEncodedContent(Enumerable.Range(0, args.Length / 2).Select(i => new KeyValuePair<string, string>(args[2 * i], args[2 * i + 1])))
                };
                if (withHeaders)
                {
                    request.Headers.Add("SIP_PATH", keyPath);
                    request.Headers.Add("SIP_KEY", key);
                }
                var reply = client.SendAsync(request).Result;
                string body = reply.Content.ReadAsStringAsync().Result;
                // Refusals arrive as text in a 200 reply, so any other status fails and shows the
                // body.
                Assert.True(reply.StatusCode == HttpStatusCode.OK, body);
                // Joins every text node of the XML reply into one string. The size checks
                // therefore compare against digits run together, such as "4020" for 40 by 20.
                return body.Length == 0 ? "" : string.Concat(XElement.Parse(body).DescendantNodesAndSelf().OfType<XText>().Select(t => t.Value));
            }
            string Png(string name) => site.PhysicalPath("img/ws/" + name + ".png");
            // These hold a parameter name and a value that are reused by the watermark and text
            // calls.
            string Plain = "alpha", A = "0";

            // Version answers without the key headers, while Load right after is refused.
            Assert.StartsWith("ImageProcessor", Call("Version"));
            Assert.Equal("no access", Call("Load", "filename", site.PhysicalPath("img/a.png"), "autoOrient", "false"));
            withHeaders = true;

            Assert.Equal("4020", Call("GetImageSize", "filename", site.PhysicalPath("img/a.png")));
            // The relative path reaches the same img folder as the absolute paths. The JPEG is
            // loaded with auto-orientation, so the size reads 20x40.
            Assert.Equal("ok", Call("Load", "filename", "../img/rotated.jpg", "autoOrient", "true"));
            Assert.Equal("2040", Call("GetSize"));
            // Reloads a.png so the edits below start from the 40x20 red/blue image.
            Assert.Equal("ok", Call("Load", "filename", site.PhysicalPath("img/a.png"), "autoOrient", "false"));
            Assert.Equal("4020", Call("GetSize"));
            // A web-safe palette of two colours keeps the two the image has; a relative path gets its new folder.
            Assert.Equal("ok", Call("SaveGIF", "filename", "../img/ws2/safe.gif", "palette", "websafe", "maxColors", "2", "dither", "none"));
            using (var b = new Bitmap(site.PhysicalPath("img/ws2/safe.gif"))) { Near(Red, b.GetPixel(5, 10), 0); Near(Blue, b.GetPixel(30, 10), 0); }
            // A path that climbs out of the web root to a sibling of Root is refused with "Could
            // not write".
            Assert.StartsWith("Could not write", Call("SavePNG", "filename", "../../" + Path.GetFileName(site.Root) + "-outside.png"));
            Assert.Equal("ok", Call("SetMatte", "red", "0", "green", "0", "blue", "0"));
            // With keepAspect false, the result is exactly 80x40.
            Assert.Equal("ok", Call("Resize", "width", "80", "height", "40", "keepAspect", "false"));
            Assert.Equal("8040", Call("GetSize"));
            // Fitting 80x40 into a 40x40 box keeps the 2:1 ratio, giving 40x20.
            Assert.Equal("ok", Call("Fit", "width", "40", "height", "40"));
            Assert.Equal("4020", Call("GetSize"));
            Assert.Equal("ok", Call("FlipHorizontal"));
            Assert.Equal("ok", Call("SavePNG", "filename", Png("flipped")));
            using (var b = new Bitmap(Png("flipped"))) Near(Blue, b.GetPixel(5, 10), 0);
            // Saves the current image and reads (20,10), where blue meets red after the flip.
            Color Edge() { Call("SavePNG", "filename", Png("edge")); using (var b = new Bitmap(Png("edge"))) return b.GetPixel(20, 10); }
            // Each filter, with its weight, must change that edge pixel.
            foreach (var filter in new[] { ("Smooth", "1"), ("GaussianBlur", "4"), ("Sharpen", "11") })
            {
                var before = Edge();
                Assert.Equal("ok", Call(filter.Item1, "weight", filter.Item2));
                Assert.NotEqual(before, Edge());
            }
            // The left and right turns cancel, and the second Invert undoes the first. A vertical
            // flip does not move colours that are split only by x.
            foreach (var call in new[] { "FlipVertical", "RotateLeft", "RotateRight", "Invert", "Invert" })
                Assert.Equal("ok", Call(call));
            // Crops the top-left 20x20, which is the blue half after the horizontal flip.
            Assert.Equal("ok", Call("Crop", "left", "0", "top", "0", "width", "20", "height", "20"));
            Assert.Equal("2020", Call("GetSize"));
            // The mark at (0,0) covers (1,1), while (10,10) stays blue.
            Assert.Equal("ok", Call("AddWatermark", "filename", site.PhysicalPath("img/mark.png"), "x", "0", "y", "0", Plain, "255", "red", A, "green", A, "blue", A, "opacity", "100"));
            Assert.Equal("ok", Call("SavePNG", "filename", Png("marked")));
            using (var b = new Bitmap(Png("marked"))) { Near(Green, b.GetPixel(1, 1), 0); Near(Blue, b.GetPixel(10, 10), 0); }
            // With no spacing, the tiles are expected to cover (10,10).
            Assert.Equal("ok", Call("AddTiledWatermark", "filename", site.PhysicalPath("img/mark.png"), "hspace", "0", "vspace", "0", Plain, "255", "red", A, "green", A, "blue", A, "opacity", "100"));
            Assert.Equal("ok", Call("SavePNG", "filename", Png("tiled")));
            using (var b = new Bitmap(Png("tiled"))) Near(Green, b.GetPixel(10, 10), 0);
            // Stretching a.png over the 20x20 image puts its red half on x 0–9, so (3,10) reads
            // red.
            Assert.Equal("ok", Call("AddStretchedWatermark", "filename", site.PhysicalPath("img/a.png"), Plain, "255", "red", A, "green", A, "blue", A, "opacity", "100"));
            Assert.Equal("ok", Call("SavePNG", "filename", Png("stretched")));
            using (var b = new Bitmap(Png("stretched"))) Near(Red, b.GetPixel(3, 10), 0);
            Assert.Equal("ok", Call("GrayScale"));
            Assert.Equal("ok", Call("SavePNG", "filename", Png("gray")));
            using (var b = new Bitmap(Png("gray"))) { var c = b.GetPixel(3, 10); Assert.True(c.R == c.G && c.G == c.B, c.ToString()); }
            // These two calls are only checked for success.
            foreach (var call in new[] { ("ChangeBrightness", "brightness", "10"), ("Contrast", "contrast", "10") })
                Assert.Equal("ok", Call(call.Item1, call.Item2, call.Item3));
            Assert.Equal("ok", Call("Colorize", "red", "50", "green", "0", "blue", "0"));
            Assert.Equal("ok", Call("SavePNG", "filename", Png("colorized")));
            // A colorize that weights red must leave R dominant.
            using (var b = new Bitmap(Png("colorized"))) { var c = b.GetPixel(10, 10); Assert.True(c.R > c.G && c.R > c.B, c.ToString()); }
            Assert.Equal("ok", Call("AddText", "text", "HH", "x", "0", "y", "0", "fontFamily", "DejaVu Sans", "fontSize", "12", Plain, "255", "red", "255", "green", "255", "blue", "255", "bold", "false", "italic", "false", "underline", "false"));
            // Four H's must measure wider than one H at the same font and size.
            Assert.True(int.Parse(Call("MeasureTextWidth", "text", "HHHH", "fontFamily", "DejaVu Sans", "fontSize", "12")) > int.Parse(Call("MeasureTextWidth", "text", "H", "fontFamily", "DejaVu Sans", "fontSize", "12")));
            Assert.Equal("ok", Call("SaveJPEG", "filename", site.PhysicalPath("img/ws/out.jpg"), "quality", "90", "saveMetaData", "false"));
            Assert.Equal("ok", Call("SaveGIF", "filename", site.PhysicalPath("img/ws/out.gif"), "palette", "adaptive", "maxColors", "255", "dither", "none"));
            Assert.Equal("ok", Call("Save", "filename", site.PhysicalPath("img/ws/out.bmp")));
            foreach (string file in new[] { "out.jpg", "out.gif", "out.bmp" })
                using (var b = new Bitmap(site.PhysicalPath("img/ws/" + file))) Assert.Equal(new Size(20, 20), b.Size);
            Call("ClearSession");
            // After ClearSession there is no image, so both numbers are 0 and the joined reply is
            // "00".
            Assert.Equal("00", Call("GetSize"));
            // The headers now carry a key that the file does not hold, so the next call is
            // refused.
            key = Guid.NewGuid().ToString();
            Assert.Equal("no access", Call("Invert"));
            // keyPath moves to a file outside the web root that holds the bare new key, and the
            // call is still refused.
            File.WriteAllText(keyPath = site.Root + "-outside.key", key);
            Assert.Equal("no access", Call("Invert"));
            // Removes the outside file, because the fixture's Dispose deletes only Root.
            File.Delete(keyPath);
        }
    }
}

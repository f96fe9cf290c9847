/*
 * Applies colour effects to a bitmap in place. Most methods check their arguments, build a 5×5
 * GDI+ ColorMatrix and pass it to Apply. Apply redraws the bitmap onto itself through
 * ImageAttributes, so each pixel's (R, G, B, A, 1) row, scaled to 0..1, is multiplied by the
 * matrix and the results are clamped. Threshold and ReplaceColor set other ImageAttributes options
 * and do the same redraw inline. Saturation, Colorize and GrayScale all read the luma fields, so
 * changing those fields changes all three.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace TelmeDor.ImageProcessor
{
    // Based on luminance
    //
    // Red:		0.212671
    // Green:	0.71516
    // Blue:	0.072169

    /// <summary>
    /// ColorTransform summary description.
    /// </summary>
    public class ColorTransform
    {
        /// <summary>
        /// Luminance weights for red, green and blue. They sum to 1.0 (0.212671 + 0.715160 +
        /// 0.072169), so a white pixel stays white when they are used as a grayscale mix. They are
        /// public and writable, and any change affects every method that reads them.
        /// </summary>
        public static float LumaRed = 0.212671f;
        public static float LumaGreen = 0.715160f;
        public static float LumaBlue = 0.072169f;

        /// <summary>
        /// The private constructor keeps the class from being instantiated, since every member is
        /// static.
        /// </summary>
        private ColorTransform()
        {
        }

        /// <summary>
        /// Adjusts the color of an image by adding a value to each color in the image.
        /// </summary>
        /// <param name="bm">The bitmap to transform</param>
        /// <param name="r">The amount the red is transformed</param>
        /// <param name="g">The amount the green is transformed</param>
        /// <param name="b">The amount the blue is transformed</param>
        /// <param name="a">The amount the alpha is transformed</param>
        ///
        /// <remarks>
        /// Each value needs to be in the range -1f...1f.
        /// Negative values will darken the image and positive values will brighten the image.
        /// </remarks>
        public static void Translate(Bitmap bm, float r, float g, float b, float a)
        {
            // Each amount is checked on its own, and the first one outside -1..1 throws before the
            // bitmap is touched.
            if (r < -1f || r > 1f)
            {
                throw new System.ArgumentOutOfRangeException("Translate value r is out of range");
            }
            if (g < -1f || g > 1f)
            {
                throw new System.ArgumentOutOfRangeException("Translate value g is out of range");
            }
            if (b < -1f || b > 1f)
            {
                throw new System.ArgumentOutOfRangeException("Translate value b is out of range");
            }
            if (a < -1f || a > 1f)
            {
                throw new System.ArgumentOutOfRangeException("Translate value a is out of range");
            }

            // The fifth matrix row adds r, g, b and a to the channels on the 0..1 scale. So r =
            // 0.2 adds about 51 to red, turning 100 into 151, and GDI+ clamps results to 0..255.
            ColorMatrix cm = new ColorMatrix(new float[][]
				{
					new float[]{1f, 0f, 0f, 0f, 0f},
					new float[]{0f, 1f, 0f, 0f, 0f},
					new float[]{0f, 0f, 1f, 0f, 0f},
					new float[]{0f, 0f, 0f, 1f, 0f},
					new float[]{r,  g,  b,  a,  1f}
				});

            Apply(bm, cm);
        }

        /// <summary>
        /// Adjusts the color of an image by multiplying.
        /// </summary>
        /// <param name="bm">The bitmap to transform</param>
        /// <param name="r">The amount the red is transformed</param>
        /// <param name="g">The amount the green is transformed</param>
        /// <param name="b">The amount the blue is transformed</param>
        /// <param name="a">The amount the alpha is transformed</param>
        ///
        /// <remarks>
        /// Each value needs to be in the range -1f...1f.
        /// A value of 0 will result in black.  A value of 1 has no effect.
        /// </remarks>
        public static void Scale(Bitmap bm, float r, float g, float b, float a)
        {
            if (r < -1f || r > 1f)
            {
                throw new System.ArgumentOutOfRangeException("Scale value r is out of range");
            }
            if (g < -1f || g > 1f)
            {
                throw new System.ArgumentOutOfRangeException("Scale value g is out of range");
            }
            if (b < -1f || b > 1f)
            {
                throw new System.ArgumentOutOfRangeException("Scale value b is out of range");
            }
            if (a < -1f || a > 1f)
            {
                throw new System.ArgumentOutOfRangeException("Scale value a is out of range");
            }

            // The diagonal multiplies each channel. For example, r = 0.5 turns red 200 into 100,
            // and 1 leaves the channel unchanged.
            ColorMatrix cm = new ColorMatrix(new float[][]
				{
					new float[]{r,  0f, 0f, 0f, 0f},
					new float[]{0f, g,  0f, 0f, 0f},
					new float[]{0f, 0f, b,  0f, 0f},
					new float[]{0f, 0f, 0f, a,  0f},
					new float[]{0f, 0f, 0f, 0f, 1f}
				});

            Apply(bm, cm);
        }

        /// <summary>
        /// Adjusts the brightness of an image.
        /// </summary>
        /// <param name="bm">The bitmap to transform</param>
        /// <param name="b">The amount of brightness [-1..1] to apply</param>
        /// 
        /// <remarks>
        /// Value of 0 is no change.  Negative numbers darken and positive numbers brighten.
        /// </remarks>
        public static void Brightness(Bitmap bm, float b)
        {
            if (b < -1f || b > 1f)
            {
                throw new System.ArgumentOutOfRangeException("Brightness value b is out of range");
            }

            // The same b is added to red, green and blue but not to alpha. So b = 0.5 lifts red
            // 100 to about 227, and b = -1 drives every colour to black.
            ColorMatrix cm = new ColorMatrix(new float[][]
				{
					new float[]{1f, 0f, 0f, 0f, 0f},
					new float[]{0f, 1f, 0f, 0f, 0f},
					new float[]{0f, 0f, 1f, 0f, 0f},
					new float[]{0f, 0f, 0f, 1f, 0f},
					new float[]{b,  b,  b,  0f, 1f}
				});

            Apply(bm, cm);
        }

        /// <summary>
        /// Adjusts the contrast of an image.
        /// </summary>
        /// <param name="bm">The bitmap to transform</param>
        /// <param name="c">The amount of contrast [-1..1] to apply</param>
        ///
        /// <remarks>
        /// Value of 0 is no change.  Negative numbers reduce contrast and positive numbers increase it.
        /// </remarks>
        public static void Contrast(Bitmap bm, float c)
        {
            if (c < -1f || c > 1f)
            {
                throw new System.ArgumentOutOfRangeException("Contrast value c is out of range");
            }

            // Shifts c from -1..1 to a multiplier of 0..2, so an input of 0 means no change.
            c++;
            // The offset 0.5*(1 - c) keeps mid-gray fixed, because 0.5*c + 0.5*(1 - c) = 0.5. With
            // input 0.5 the multiplier is 1.5 and the offset -0.25, so 0.8 becomes 0.95 and 0.2
            // becomes 0.05. With input -1 every channel flattens to 0.5 gray.
            ColorMatrix cm = new ColorMatrix(new float[][]
				{
					new float[]{c,   0f,  0f,  0f, 0f},
					new float[]{0f,  c,   0f,  0f, 0f},
					new float[]{0f,  0f,  c,   0f, 0f},
					new float[]{0f,  0f,  0f,  1f, 0f},
					new float[]{0.5f*(1f-c), 0.5f*(1f-c), 0.5f*(1f-c), 0f, 1f}
				});

            Apply(bm, cm);
        }

        /// <summary>
        /// Adjusts the color saturation of an image.
        /// </summary>
        /// <param name="bm">The bitmap to transform</param>
        /// <param name="s">The amount of saturation [0..1] to apply</param>
        public static void Saturation(Bitmap bm, float s)
        {
            if (s < 0f || s > 1f)
            {
                throw new System.ArgumentOutOfRangeException("Saturation value s is out of range");
            }

            // Each output channel mixes s times its own input with (1 - s) times the luma-weighted
            // sum. So s = 1 gives the identity matrix, and s = 0 makes all three channels equal
            // the gray value. Within 0..1 this can only reduce saturation.
            float a = 1f - s;
            float r = a * LumaRed; float g = a * LumaGreen; float b = a * LumaBlue;
            ColorMatrix cm = new ColorMatrix(new float[][]
				{
					new float[]{r+s,  r,    r,    0f,  0f},
					new float[]{g,    g+s,  g,    0f,  0f},
					new float[]{b,    b,    b+s,  0f,  0f},
					new float[]{0f,   0f,   0f,   1f,  0f},
					new float[]{0f,   0f,   0f,   0f,  1f}
				});

            Apply(bm, cm);
        }


        /// <summary>
        /// Adjusts the hue of an image.
        /// </summary>
        /// <param name="bm">The bitmap to transform</param>
        /// <param name="angle">The angle [0..360] to rotate</param>
        public static void Hue(Bitmap bm, int angle)
        {
            if (angle < 0 || angle > 360)
            {
                throw new System.ArgumentOutOfRangeException("Hue value angle is out of range");
            }

            // Converts the angle to radians. At 0 or 360 the cosine is 1 and the sine is 0, so the
            // matrix below reduces to the identity and the image is left as it is.
            float theta = (float)(angle * (Math.PI / 180.0));
            float c = (float)Math.Cos(theta);
            float s = (float)Math.Sin(theta);
            // These rounded weights are local and separate from the Luma fields, so changing those
            // fields does not affect Hue.
            float red = .2126f;
            float grn = .7152f;
            float blu = .0722f;

            ColorMatrix cm = new ColorMatrix(new float[][]
				{
					new float[]{red+c*(1-red)+s*(-red),  red+c*(-red)+s*(.143f),  red+c*(-red)+s*(-(1-red)),  0f, 0f},
					new float[]{grn+(c*-grn)+s*(-grn),    grn+c*(1-grn)+s*(.140f),      grn+c*(-grn)+s*(grn),      0f, 0f},
					new float[]{blu+c*(-blu)+s*(1-blu),   blu+c*(-blu)+s*(-.283f),      blu+c*(1-blu)+s*(blu),     0f, 0f},
					new float[]{0f, 0f, 0f, 1f, 0f},
					new float[]{0f, 0f, 0f, 0f, 1f}
				});

            Apply(bm, cm);
        }


        /// <summary>
        /// Colorize 
        /// </summary>
        /// <param name="bm">The bitmap to transform</param>
        /// <param name="c">The color</param>
        public static void Colorize(Bitmap bm, Color c)
        {
            // Scales the tint colour to 0..1. Each output channel is the pixel's luma-weighted
            // gray times that channel of the tint. So white becomes the tint, black stays black,
            // and with a tint of (255, 128, 0) a mid-gray of 0.5 becomes about (128, 64, 0).
            float r = c.R / 255.0f;
            float g = c.G / 255.0f;
            float b = c.B / 255.0f;

            ColorMatrix cm = new ColorMatrix(new float[][]
				{
					new float[]{r*LumaRed,   g*LumaRed,   b*LumaRed,       0f, 0f},
					new float[]{r*LumaGreen,   g*LumaGreen,   b*LumaGreen,       0f, 0f},
					new float[]{r*LumaBlue,   g*LumaBlue,   b*LumaBlue,       0f, 0f},
					new float[]{0f, 0f, 0f, 1f, 0f},
					new float[]{0f, 0f, 0f, 0f, 1f}
				});

            Apply(bm, cm);
        }


        /// <summary>
        /// Adjusts the alpha level of an image.
        /// </summary>
        /// <param name="bm">The bitmap to transform</param>
        /// <param name="a">The amount of alpha [0..1] to apply</param>
        public static void Alpha(Bitmap bm, float a)
        {
            if (a < 0f || a > 1f)
            {
                throw new System.ArgumentOutOfRangeException("Alpha value a is out of range");
            }

            // Only the alpha diagonal differs from the identity, so the matrix multiplies each
            // pixel's alpha by a and leaves the colour channels as they are.
            ColorMatrix cm = new ColorMatrix(new float[][]
				{
					new float[]{1f, 0f, 0f, 0f, 0f},
					new float[]{0f, 1f, 0f, 0f, 0f},
					new float[]{0f, 0f, 1f, 0f, 0f},
					new float[]{0f, 0f, 0f, a,  0f},
					new float[]{0f, 0f, 0f, 0f, 1f}
				});

            Apply(bm, cm);
        }


        /// <summary>
        /// Adjusts an image according to a threshold value.
        /// </summary>
        /// <param name="bm">The bitmap to transform</param>
        /// <param name="t">The threshold [0..1] to apply</param>
        ///
        /// <remarks>
        /// Pixels brighter than threshold are white and those darker are black.
        /// </remarks>
        public static void Threshold(Bitmap bm, float t)
        {
            if (t < 0f || t > 1f)
            {
                throw new System.ArgumentOutOfRangeException("Threshold value t is out of range");
            }

            // Uses the GDI+ threshold setting instead of a colour matrix, and the bitmap is
            // redrawn onto itself through these attributes in the same way as Apply.
            using (ImageAttributes imageAttributes = new ImageAttributes())
            using (Graphics g = Graphics.FromImage(bm))
            {
                g.CompositingMode = CompositingMode.SourceCopy;
                imageAttributes.SetThreshold(t);
                g.DrawImage(bm, new System.Drawing.Rectangle(0, 0, bm.Width, bm.Height), 0, 0, bm.Width, bm.Height, System.Drawing.GraphicsUnit.Pixel, imageAttributes);
            }
        }


        /// <summary>
        /// Replaces one color with another.
        /// </summary>
        /// <param name="bm">The bitmap to transform</param>
        /// <param name="oldColor">the color to replace</param>
        /// <param name="newColor">the replacement color</param>
        /// 
        public static void ReplaceColor(Bitmap bm, Color oldColor, Color newColor)
        {
            // The remap table holds a single entry, so during the redraw only pixels whose colour
            // equals oldColor, alpha included, are replaced with newColor.
            ColorMap cm = new ColorMap();
            cm.OldColor = oldColor;
            cm.NewColor = newColor;

            ColorMap[] remapTable = { cm };

            using (ImageAttributes imageAttributes = new ImageAttributes())
            using (Graphics g = Graphics.FromImage(bm))
            {
                g.CompositingMode = CompositingMode.SourceCopy;
                imageAttributes.SetRemapTable(remapTable);
                g.DrawImage(bm, new System.Drawing.Rectangle(0, 0, bm.Width, bm.Height), 0, 0, bm.Width, bm.Height, System.Drawing.GraphicsUnit.Pixel, imageAttributes);
            }
        }


        /// <summary>
        /// Inverts the image.
        /// </summary>
        /// <param name="bm">The bitmap to transform</param>
        public static void Invert(Bitmap bm)
        {
            // The alpha row and column stay as identity, so only the colour channels are affected.
            ColorMatrix cm = new ColorMatrix(new float[][]
				{
					new float[]{-1, 0,  0,  0,  0},
					new float[]{0,  -1, 0,  0,  0},
					new float[]{0,  0,  -1, 0,  0},
					new float[]{0,  0,  0,  1,  0},
					new float[]{1,  1,  1,  0,  1}
				});

            Apply(bm, cm);
        }


        /// <summary>
        /// Puts the image in grayscale
        /// </summary>
        /// <param name="bm">The bitmap to transform</param>
        public static void GrayScale(Bitmap bm)
        {

            // Red:		0.212671
            // Green:	0.71516
            // Blue:	0.072169

            ColorMatrix cm = new ColorMatrix(new float[][]
				{
					new float[]{LumaRed,LumaRed,LumaRed,0,0},
					new float[]{LumaGreen,LumaGreen,LumaGreen,0,0},
					new float[]{LumaBlue,LumaBlue,LumaBlue,0,0},
					new float[]{0,0,0,1,0},
					new float[]{0,0,0,0,1}
				});

            // Every column holds the same weights, so R, G and B each receive 0.212671 R +
            // 0.715160 G + 0.072169 B. For example, pure red 255 becomes a gray of about 54.
            Apply(bm, cm);
        }

        /// <summary>
        /// Puts the image in grayscale using BT709
        /// </summary>
        /// <param name="bm">The bitmap to transform</param>
        public static void GrayScaleBT709(Bitmap bm)
        {
            // These rounded weights also sum to 1.0, and pure red 255 again gives a gray of about
            // 54, so the result differs only slightly from GrayScale.
            ColorMatrix cm = new ColorMatrix(new float[][]
				{
					new float[]{.2126f,.2126f,.2126f,0,0},
					new float[]{.7152f,.7152f,.7152f,0,0},
					new float[]{.0722f,.0722f,.0722f,0,0},
					new float[]{0,0,0,1,0},
					new float[]{0,0,0,0,1}
				});

            Apply(bm, cm);
        }


        /// <summary>
        /// Adjusts the image to sepia coloring
        /// </summary>
        /// <param name="bm">The bitmap to transform</param>
        public static void Sepia(Bitmap bm)
        {
            // Each column is a different mix of the input channels, so the output channels stay
            // unequal and give the brown tone. A white pixel sums to 1.351 red and 1.203 green,
            // both clamped to 255, and 0.937 blue, about 239.
            ColorMatrix cm = new ColorMatrix(new float[][]
				{
					new float[]{.393f,.349f,.272f,0,0},
					new float[]{.769f,.686f,.534f,0,0},
					new float[]{.189f,.168f,.131f,0,0},
					new float[]{0,0,0,1,0},
					new float[]{0,0,0,0,1}
				});

            Apply(bm, cm);
        }


        /// <summary>
        /// Applies the ColorMatrix to the image using a new Graphics object
        /// </summary>
        /// <param name="bm">The bitmap to transform</param>
        /// <param name="cm">The ColorMatrix to apply</param>
        public static void Apply(Bitmap bm, ColorMatrix cm)
        {
            // The bitmap is both source and target. The source and destination rectangles both
            // cover its full size in pixels, so nothing is scaled or moved; the result replaces the
            // pixels, alpha included, rather than being blended over them, and the using blocks
            // dispose the Graphics and attributes after the draw.
            using (Graphics g = Graphics.FromImage(bm))
            using (ImageAttributes imageAttributes = new ImageAttributes())
            {
                g.CompositingMode = CompositingMode.SourceCopy;
                imageAttributes.SetColorMatrix(cm);
                g.DrawImage(bm, new System.Drawing.Rectangle(0, 0, bm.Width, bm.Height), 0, 0, bm.Width, bm.Height, System.Drawing.GraphicsUnit.Pixel, imageAttributes);
            }
        }
    }
}

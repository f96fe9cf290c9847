/*
 * Converts a bitmap to an 8-bit indexed GIF. The constructor copies the source pixels into a color
 * array, and Save then builds a palette, maps every pixel to a palette index, and writes the file.
 * GeneratePalette must run before ConvertTo8bpp because it recreates the palette list and the
 * colorMap cache that GetNearestColor reads. While mapping, the chosen error-diffusion kernel adds
 * each pixel's quantization error to source entries not yet visited, so the top-to-bottom,
 * left-to-right order matters. Every palette gets trailing transparent entries, and pixels with
 * zero alpha map to the first of them.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Collections;

namespace TelmeDor.ImageProcessor
{
    /// <summary>
    /// Converts images into a GIF image with a color depth of 256 colors or lower.
    /// The palette, the number of colors and the color dithering method of the image can be defined with a parameter.
    /// </summary>
    public class GifImage : IDisposable
    {
        #region Member Variables
        /// <summary>
        /// Output bitmap in 8bpp indexed format, sized like the source; its palette and pixel bytes
        /// are written during Save.
        /// </summary>
        private System.Drawing.Bitmap    image;
        /// <summary>
        /// Working copy of the source pixels, read as row-major (y * width + x); dithering
        /// overwrites entries ahead of the current pixel.
        /// </summary>
        private System.Drawing.Color[]   src;
        /// <summary>
        /// Cache from a pixel's ARGB value to its chosen palette index, created fresh in each
        /// GeneratePalette call.
        /// </summary>
        private System.Collections.Hashtable colorMap;
        /// <summary>
        /// Palette as a list of Color, whose positions are the byte values written into the image
        /// and copied into its palette entries.
        /// </summary>
        private System.Collections.ArrayList palette;
        /// <summary>
        /// Requested color count, capped at 255 so one palette slot remains for the transparent
        /// entry.
        /// </summary>
        private int                      colors;
        private Palette                  pal;
        private DitherMethod             dither;
        private bool                     disposed;
        #endregion

        #region Constructors
        /// <summary>
        /// Defaults are an adaptive palette, 255 colors and DitherMethod.Auto; the other shorter
        /// overloads fill in whichever of these is missing.
        /// </summary>
        public GifImage(System.Drawing.Bitmap src)
            : this(src, Palette.Adaptive, 255, DitherMethod.Auto)
        {
        }

        public GifImage(System.Drawing.Bitmap src, Palette pal)
            : this(src, pal, 255, DitherMethod.Auto)
        {
        }

        public GifImage(System.Drawing.Bitmap src, Palette pal, int colors)
            : this(src, pal, colors, DitherMethod.Auto)
        {
        }

        public GifImage(System.Drawing.Bitmap src, DitherMethod dither)
            : this(src, Palette.Adaptive, 255, dither)
        {
        }

        public GifImage(System.Drawing.Bitmap src, Palette pal, DitherMethod dither)
            : this(src, pal, 255, dither)
        {
        }

        public GifImage(System.Drawing.Bitmap src, Palette pal, int colors, DitherMethod dither)
        {
            // Only the size of src is taken here; its pixels are copied separately below.
            image = new Bitmap(src.Width, src.Height, PixelFormat.Format8bppIndexed);

            ImageData data = new ImageData(src);
            this.src      = data.GetColors();
            this.pal      = pal;
            // For example, 300 becomes 255, while 16 stays 16; values at or below zero are not
            // changed here.
            this.colors   = Math.Min(colors, 255);
            this.dither   = dither;
        }
        #endregion

        #region Save - writes the converted image into a file in GIF format
        /// <summary>
        /// Each call rebuilds the palette and rewrites the pixel bytes from the current contents of
        /// src.
        /// </summary>
        public void Save(string filename)
        {
            GeneratePalette();
            ConvertTo8bpp();
            image.Save(filename, ImageFormat.Gif);
        }
        #endregion


        #region Creation of the indexed image. Replace the color of every pixel with the resp. palette color
        /// <summary>
        /// Writes one palette index per pixel, spreading each pixel's error forward before the next
        /// pixel is read, so that later lookups see the adjusted colors.
        /// </summary>
        private void ConvertTo8bpp()
        {
            BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, image.PixelFormat);
            // The buffer covers whole rows including stride padding, so it can be copied into the
            // locked bits in a single call.
            int rowSize   = data.Stride * image.Height;
            byte[] pixels = new byte[rowSize];

            // Seeds the one-entry cache of the last color and its index; this needs at least one
            // pixel in src.
            Color last = src[0];
            byte lastIndex = GetNearestColor(last);

            int pos = 0;
            for(int y = 0; y < image.Height; y++)
            {
                for(int x = 0; x < image.Width; x++)
                {
                    // Consecutive identical colors reuse the previous index and skip the lookup.
                    if (last != src[pos])
                    {
                        lastIndex = GetNearestColor(src[pos]);
                        last      = src[pos];
                    }

                    // Rows are addressed by Stride, not width, because GDI+ may pad each row.
                    pixels[y * data.Stride + x] = lastIndex;

                    if (dither != DitherMethod.None)
                        ApplyDither((System.Drawing.Color)palette[lastIndex], x, y);
                        
                    pos++;
                }
            }

            Marshal.Copy(pixels, 0, data.Scan0, rowSize);
            image.UnlockBits(data);
        }
        #endregion

        #region ApplyDither - apply the choosen color dither method to the pixel
        /// <summary>
        /// Picks the weights for the right neighbours in the current row (ew1), the centred
        /// neighbours in the next row (ew2) and those two rows down (ew3), then passes them with
        /// their divisor to ErrorDiffusion.
        /// </summary>
        private void ApplyDither(System.Drawing.Color color, int x, int y)
        {
            int[] ew1 = new int[0];
            int[] ew2 = new int[0];
            int[] ew3 = new int[0];
            int div = 0;

            // For Auto or any value not listed, all three arrays stay empty, so ErrorDiffusion
            // spreads nothing and the zero divisor is never used.
            switch (dither)
            {
                case DitherMethod.FloydSteinberg :
                    ew1 = new int[1] { 7 };
                    // Floyd-Steinberg: 7/16 to the right; 3/16, 5/16 and 1/16 to the lower-left,
                    // lower and lower-right pixels.
                    ew2 = new int[3] { 3, 5, 1 };
                    ew3 = new int[0] {};
                    div = 16;
                    break;
                case DitherMethod.JarvisJudiceNinke :
                    ew1 = new int[2] { 7, 5 };
                    ew2 = new int[5] { 3, 5, 7, 5, 3 };
                    ew3 = new int[5] { 1, 3, 5, 3, 1 };
                    div = 48;
                    break;
                case DitherMethod.Stucki :
                    ew1 = new int[2] { 8, 4 };
                    ew2 = new int[5] { 2, 4, 8, 4, 2 };
                    ew3 = new int[5] { 1, 2, 4, 2, 1 };
                    div = 42;
                    break;
                case DitherMethod.Burkes :
                    ew1 = new int[2] { 8, 4 };
                    ew2 = new int[5] { 2, 4, 8, 4, 2 };
                    ew3 = new int[0] {};
                    div = 32;
                    break;
                case DitherMethod.Sierra3 :
                    ew1 = new int[2] { 5, 3 };
                    ew2 = new int[5] { 2, 4, 5, 4, 2 };
                    ew3 = new int[3] { 2, 3, 2 };
                    div = 32;
                    break;
                case DitherMethod.Sierra2 :
                    ew1 = new int[2] { 4, 3 };
                    ew2 = new int[5] { 1, 2, 3, 2, 1 };
                    ew3 = new int[0] {};
                    div = 16;
                    break;
                case DitherMethod.Sierra24A :
                    // The last weight is zero, so in the next row only the lower-left and lower
                    // pixels receive 1/4 each.
                    ew1 = new int[1] { 2 };
                    ew2 = new int[3] { 1, 1, 0 };
                    ew3 = new int[0] {};
                    div = 4;
                    break;
            }

            ErrorDiffusion(color, x, y, ew1, ew2, ew3, div);
        }
        #endregion

        #region Color palette generation
        /// <summary>
        /// Fills the color palette of the image according to the
        /// parameters (predefined)
        /// </summary>
        private void GeneratePalette()
        {
            colorMap = new Hashtable();
            palette  = new ArrayList(256);

            // Switches on the field pal, the palette kind chosen in the constructor.
            switch (pal)
            {
                case Palette.BlackWhite : // black and white only
                    palette.Add(System.Drawing.Color.Black);
                    palette.Add(System.Drawing.Color.White);
                    palette.Add(System.Drawing.Color.Transparent);
                    break;
                case Palette.Grayscale : // grayscale only
                    // The number of gray levels is the power of two just above or equal to colors,
                    // counting down from 255 levels to plain black and white.
                    if (colors > 128)
                    {
                        // Grays 0 to 253 plus white make 255 levels.
                        for (int i = 0; i < 254; i++)
                        {
                            palette.Add(System.Drawing.Color.FromArgb(i, i, i));
                        }
                        palette.Add(System.Drawing.Color.White);
                    }
                    else if (colors > 64)
                    {
                        for (int i = 0; i < 128; i++)
                        {
                            palette.Add(System.Drawing.Color.FromArgb(i * 2, i * 2, i * 2));
                        }
                    }
                    else if (colors > 32)
                    {
                        for (int i = 0; i < 64; i++)
                        {
                            palette.Add(System.Drawing.Color.FromArgb(i * 4, i * 4, i * 4));
                        }
                    }
                    else if (colors > 16)
                    {
                        for (int i = 0; i < 32; i++)
                        {
                            palette.Add(System.Drawing.Color.FromArgb(i * 8, i * 8, i * 8));
                        }
                    }
                    else if (colors > 8)
                    {
                        for (int i = 0; i < 16; i++)
                        {
                            // Sixteen levels with step 17 run from 0 to exactly 255.
                            palette.Add(System.Drawing.Color.FromArgb(i * 17, i * 17, i * 17));
                        }
                    }
                    else if (colors > 4)
                    {
                        for (int i = 0; i < 8; i++)
                        {
                            palette.Add(System.Drawing.Color.FromArgb(i * 36, i * 36, i * 36));
                        }
                    }
                    else if (colors > 2)
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            palette.Add(System.Drawing.Color.FromArgb(i * 85, i * 85, i * 85));
                        }
                    }
                    else
                    {
                        palette.Add(System.Drawing.Color.Black);
                        palette.Add(System.Drawing.Color.White);
                    }
                    palette.Add(System.Drawing.Color.Transparent);
                    break;
                case Palette.WebSafe : // web safe palette
                    // Six levels per channel (0, 51, ..., 255) give 216 colors, with the first
                    // channel argument changing slowest.
                    for (int b = 0; b < 6; b++)
                    {
                        for (int g = 0; g < 6; g++)
                        {
                            for (int r = 0; r < 6; r++)
                            {
                                palette.Add(System.Drawing.Color.FromArgb(b * 51, g * 51, r * 51));
                            }
                        }
                    }

                    // Below 216, ReducePalette trims the list; from 216 to 254 its loop removes
                    // nothing.
                    if (colors < 255)
                        ReducePalette();

                    palette.Add(System.Drawing.Color.Transparent);
                    break;
                case Palette.Adaptive : // adaptive color reduction algorythm
                    // Quantizer builds the list from the source colors; the transparent entry is
                    // added after it.
                    palette = Quantizer.GetPalette(src, colors);
                    palette.Add(System.Drawing.Color.Transparent);
                    break;
            }

            //now fill up the rest with the transparent color
            for (int i = palette.Count - 1; i < 256; i++)
            {
                // Pads the list with transparent entries so it covers every slot of the 8-bit
                // palette.
                palette.Add(System.Drawing.Color.Transparent);
            }

            // set the new palette
            ColorPalette imagePalette = image.Palette;
            // Copies no more than the image's palette has entries, whatever the length of the
            // list.
            for (int i = 0; i < imagePalette.Entries.Length && i < palette.Count; i++)
            {
                System.Drawing.Color trans = (System.Drawing.Color)palette[i];
                // Each entry keeps the RGB of the list color but is written with alpha 0.
                imagePalette.Entries[i] = System.Drawing.Color.FromArgb(0, trans);
            }
            image.Palette = imagePalette;
        }
        #endregion

        #region Reduces the size of the predefined palette
        /// <summary>
        /// Removes the least often used colors of the current
        /// palette, until the maximum number of colors is reached
        /// </summary>
        private void ReducePalette()
        {
            // Counts how many source pixels map to each palette color, using GetNearestColor on
            // the full 216-color list; colors that no pixel maps to keep a count of 0.
            Hashtable pixelCount = new Hashtable();
            foreach (Color color in palette)
                pixelCount[color] = 0;

            for (int i = 0; i < src.Length; i++)
            {
                byte idx      = GetNearestColor(src[i]);
                Color idxPixel= (Color)palette[idx];

                if (pixelCount.ContainsKey(idxPixel))
                    pixelCount[idxPixel] = (int)pixelCount[idxPixel] + 1;
                else
                    pixelCount.Add(idxPixel, 1);
            }

            //now remove the least used color from the palette
            while (palette.Count > this.colors && pixelCount.Count > 0)
            {
                // Each pass removes the single color with the lowest count; among equal counts,
                // the first met in the Hashtable's enumeration wins.
                int min = Int32.MaxValue;
                Color minColor = System.Drawing.Color.Black;

                foreach (Color color in pixelCount.Keys)
                {
                    int val = (int)pixelCount[color];
                    if (val < min)
                    {
                        min      = val;
                        minColor = color;
                    }
                }

                // Removes the first matching list entry and drops its count so the next pass finds
                // the next smallest.
                for (int i = 0; i < palette.Count; i++)
                {
                    Color col = (Color)palette[i];
                    if (col == minColor)
                    {
                        palette.RemoveAt(i);
                        pixelCount.Remove(minColor);
                        break;
                    }
                }
            }

            // The cached indices point into the full list, so they are looked up again.
            colorMap.Clear();
        }
        #endregion

        #region GetNearestColor - Returns the palette index of the nearest possible color
        private byte GetNearestColor(System.Drawing.Color pixel)
        {
            byte index = 0;
            // The ARGB value is the cache key, so colors that differ only in alpha are looked up
            // separately.
            int key = pixel.ToArgb();

            if(colorMap.ContainsKey(key))
            {
                index = (byte)colorMap[key];
            }
            else
            {
                // Fully transparent pixels map to the first alpha-0 palette entry; if none exists,
                // the index stays 0.
                if (pixel.A == 0) //find transparent color
                {
                    //find the first transparent color in the palette
                    for (int i = 0; i < palette.Count; i++)
                    {
                        if (((Color)palette[i]).A == 0)
                        {
                            index = (byte)i;
                            break;
                        }
                    }
                }
                else
                {
                    // Opaque pixels use squared RGB distance; for example, (10,10,10) against gray
                    // entries 0 and 17 gives 300 and 147, so index 1 wins.
                    int minDist = Int32.MaxValue;
                    for(int i = 0; i < palette.Count; i++)
                    {
                        System.Drawing.Color color = (System.Drawing.Color)palette[i];
                        int r = color.R - pixel.R;
                        int g = color.G - pixel.G;
                        int b = color.B - pixel.B;

                        // Squared distance avoids the square root and orders candidates the same
                        // way.
                        int curDist = (r * r) + (g * g) + (b * b);

                        // Transparent entries are never chosen for opaque pixels, and ties keep
                        // the earlier index because the test is strictly less.
                        if ((curDist < minDist) && (color.A != 0))
                        {
                            index = (byte)i;
                            minDist = curDist;
                            if (curDist == 0)
                                break;
                        }
                    }
                }
                // The result is stored for the key, so later lookups of the same color return this
                // index.
                colorMap.Add(key, index);
            }

            return index;
        }
        #endregion

        #region Error propagation
        private void ErrorDiffusion(System.Drawing.Color color, int x, int y, int[] ew1, int[] ew2, int[] ew3, int div)
        {
            int width      = image.Width;
            int height     = image.Height;

            // Computes the same row-major index as ConvertTo8bpp, relying on src having width *
            // height entries.
            int curPos     = y * width + x;
            // The error is the current, possibly already adjusted, source color minus the chosen
            // palette color, per channel and signed.
            int errRed     = src[curPos].R - color.R;
            int errGreen   = src[curPos].G - color.G;
            int errBlue    = src[curPos].B - color.B;

            int pos        = 1;

            // Offsets start at +1 to the right; weights that would fall past the right edge are
            // dropped, not wrapped.
            for (int i = 0; i < ew1.Length; i++)
            {
                if (x + pos < width && ew1[i] > 0)
                {
                    ApplyError(curPos + pos, errRed, errGreen, errBlue, ew1[i], div);
                }
                pos++;
            }
            if (y < height - 1 && ew2.Length > 0)
            {
                // Centres the row on x: length 5 gives offsets -2 to +2 and length 3 gives -1 to
                // +1.
                pos = -((ew2.Length - 1) / 2);
                for (int i = 0; i < ew2.Length; i++)
                {
                    if (x + pos >= 0 && x + pos < width && ew2[i] > 0)
                    {
                        ApplyError(curPos + width + pos, errRed, errGreen, errBlue, ew2[i], div);
                    }
                    pos++;
                }
            }
            // Two rows down is reached only while at least two rows remain below.
            if (y < height - 2 && ew3.Length > 0)
            {
                pos = -((ew3.Length - 1) / 2);
                for (int i = 0; i < ew3.Length; i++)
                {
                    if (x + pos >= 0 && x + pos < width && ew3[i] > 0)
                    {
                        ApplyError(curPos + 2 * width + pos, errRed, errGreen, errBlue, ew3[i], div);
                    }
                    pos++;
                }
            }
        }

        private void ApplyError(int pos, int errRed, int errGreen, int errBlue, int weight, int div)
        {
            // Integer division truncates toward zero, for example 20 * 7 / 16 = 8 and -20 * 7 / 16
            // = -8, and the sum is clamped to 0 to 255; the new color is opaque.
            int r = Math.Max(0, Math.Min(255, src[pos].R + errRed * weight / div));
            int g = Math.Max(0, Math.Min(255, src[pos].G + errGreen * weight / div));
            int b = Math.Max(0, Math.Min(255, src[pos].B + errBlue * weight / div));
            src[pos] = System.Drawing.Color.FromArgb(r, g, b);
        }
        #endregion

        #region Implementing IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Releases the bitmap only on the first explicit call; the flag makes later calls do
            // nothing.
            if(!this.disposed)
            {                
                if(disposing)
                {
                    image.Dispose();
                }
            }
            this.disposed = true;
        }
        #endregion

    }
}

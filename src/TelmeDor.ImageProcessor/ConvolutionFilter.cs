/*
 * Applies 3×3 convolution filters to a bitmap's raw bytes. Each public method fills a ConvMatrix
 * with nine weights, a divisor and an offset, then passes it to Conv3x3. Conv3x3 computes every
 * channel from the unchanged source bytes into a new buffer, then hands that buffer back through
 * ImageData.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace TelmeDor.ImageProcessor
{
    /// <summary>
    /// ConvolutionFilter summary description.
    /// </summary>
    public class ConvolutionFilter
    {
        /// <summary>
        /// Holds kernel weights named by their position around the centre Pixel. The defaults
        /// (centre 1, Factor 1, Offset 0) leave an image unchanged.
        /// </summary>
        private class ConvMatrix
        {
            public int TL = 0; public int T = 0; public int TR = 0;
            public int L = 0; public int Pixel = 1; public int R = 0;
            public int BL = 0; public int B = 0; public int BR = 0;
            public int Factor = 1;
            public int Offset = 0;
            public void SetAll(int val)
            {
                TL = T = TR = L = Pixel = R = BL = B = BR = val;
            }
        }

        public static void Smooth(Bitmap image, int weight)
        {
            ConvMatrix m = new ConvMatrix();
            m.SetAll(1);
            m.Pixel = weight;
            // Factor equals the kernel sum, weight + 8, so flat areas keep their brightness. For
            // example, weight 1 gives a plain 3×3 mean with Factor 9.
            m.Factor = weight + 8;
            Conv3x3(image, m, true);
        }

        public static void GaussianBlur(Bitmap image, int weight)
        {
            ConvMatrix m = new ConvMatrix();
            m.SetAll(1);
            m.Pixel = weight;

            m.T = m.L = m.R = m.B = 2;
            // The four corners at 1 and the four edges at 2 add up to 12, so Factor is again the
            // kernel sum.
            m.Factor = weight + 12;
            Conv3x3(image, m, true);
        }

        public static void MeanRemoval(Bitmap image, int weight)
        {
            ConvMatrix m = new ConvMatrix();
            m.SetAll(-1);
            m.Pixel = weight;
            // The kernel sums to weight - 8. So weight 9 gives Factor 1, while weight 8 gives 0
            // and the image is left unchanged.
            m.Factor = weight - 8;
            Conv3x3(image, m, true);
        }

        public static void Sharpen(Bitmap image, int weight)
        {
            ConvMatrix m = new ConvMatrix();
            m.SetAll(0);
            m.T = m.L = m.R = m.B = -2;
            m.Pixel = weight;
            // The four edges at -2 sum to -8, so for example weight 11 gives Factor 3.
            m.Factor = weight - 8;
            Conv3x3(image, m, true);
        }

        public static void EmbossLaplacian(Bitmap image)
        {
            ConvMatrix m = new ConvMatrix();
            m.SetAll(-1);
            m.T = m.L = m.R = m.B = 0;
            m.Pixel = 4;
            // The weights sum to zero, so flat areas come out at the offset 127, which is
            // mid-gray. The fourth byte of each pixel is copied unchanged.
            m.Offset = 127;
            Conv3x3(image, m, false);
        }

        public static void EdgeDetectQuick(Bitmap image)
        {
            // Not quite a "laplacian"
            ConvMatrix m = new ConvMatrix();
            m.TL = m.T = m.TR = -1;
            m.L = m.Pixel = m.R = 0;
            m.BL = m.B = m.BR = 1;
            m.Offset = 127;
            Conv3x3(image, m, false);
        }

        private static void Conv3x3(Bitmap image, ConvMatrix m, bool includeAlpha)
        {
            // Avoid divide by zero errors
            if (0 == m.Factor) return;

            int w = image.Width;
            int h = image.Height;

            ImageData data = new ImageData(image);

            int stride = data.Stride;

            int nCount = stride * h;

            byte[] p = data.Bits;

            // Results go to a separate buffer, so every pixel is computed from unfiltered
            // neighbours.
            byte[] pixelBuffer = new Byte[nCount];

            for (int y = 0; y < h; y++)
            {
                int x;

                for (x = 0; x < w; x++)
                {
                    // Working reference to first element ( [nRow,nCol, 0] )
                    int nPos = (y * w + x) * 4;
                    // Each pixel takes four bytes and i picks the byte. The fourth byte is copied
                    // unchanged when includeAlpha is false.
                    for (int i = 0; i < 4; i++)
                    {
                        if (!includeAlpha && i >= 3)
                        {
                            pixelBuffer[nPos + i] = p[nPos + i];
                            continue;
                        }

                        int nPixel = 0;
                        // Neighbours outside the image are skipped, not mirrored, so edge pixels
                        // sum fewer terms while Factor stays the same.
                        if (y > 0)
                        {
                            if (x > 0)
                                nPixel += p[nPos + i - (stride + 4)] * m.TL;

                            nPixel += p[nPos + i - stride] * m.T;

                            if (x < w - 1)
                                nPixel += p[nPos + i - (stride - 4)] * m.TR;
                        }
                        if (x > 0)
                            nPixel += p[nPos + i - 4] * m.L;

                        nPixel += p[nPos + i] * m.Pixel;

                        if (x < w - 1)
                            nPixel += p[nPos + i + 4] * m.R;

                        if (y < h - 1)
                        {
                            if (x > 0)
                                nPixel += p[nPos + i + (stride - 4)] * m.BL;

                            nPixel += p[nPos + i + stride] * m.B;

                            if (x < w - 1)
                                nPixel += p[nPos + i + (stride + 4)] * m.BR;
                        }

                        // Integer division truncates toward zero before the offset is added. With
                        // EdgeDetectQuick, a top row of 100s over a bottom row of 50s gives -300 +
                        // 150 + 127 = -23, which is clamped to 0.
                        nPixel /= m.Factor;
                        nPixel += m.Offset;

                        if (nPixel > 255)
                            nPixel = 255;
                        else if (nPixel < 0)
                            nPixel = 0;

                        pixelBuffer[nPos + i] = (byte)nPixel;
                    }
                }
            }
            // The filtered buffer replaces the bytes held by data.
            data.Bits = pixelBuffer;
        }
    }
}

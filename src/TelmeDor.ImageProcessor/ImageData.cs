/*
 * Wraps a Bitmap so its pixels can be read and written as a flat byte array or as a Color array,
 * with four bytes a pixel in blue, green, red, alpha order. Every public accessor first calls
 * AllowUnmanaged. When the permission is granted, it copies the whole bitmap at once through
 * LockBits and Marshal.Copy. Otherwise it walks the pixels one at a time with GetPixel or
 * SetPixel, row by row. Both paths work on the wrapped bitmap itself, so writes through Bits
 * change the caller's Bitmap in place.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace TelmeDor.ImageProcessor
{
    public class ImageData
    {
        private Bitmap image;
        /// <summary>
        /// Bytes per pixel, set only by the constructor: 1 for 8-bit indexed, 4 for 32-bit ARGB,
        /// and left at 0 for any other format.
        /// </summary>
        private int pixelSize = 0;
        
        /// <summary>
        /// Width times pixelSize, e.g. 100 pixels wide at 32bpp gives 400; it is 0 for formats the
        /// constructor does not recognise.
        /// </summary>
        public int Stride {
            get {
                return this.image.Width * this.pixelSize;
            }
        }

        /// <summary>
        /// Both paths produce and expect the same BGRA layout, so a caller can read Bits, change
        /// bytes and assign the array back whichever path runs.
        /// </summary>
        public byte[] Bits
        {
            get
            {
                if (this.AllowUnmanaged())
                {
                    return this.ReadBitsUnmanaged();
                }
                else
                {
                    return this.ReadBits();
                }
            }
            set
            {
                if (this.AllowUnmanaged())
                {
                    this.WriteBitsUnmanaged(value);
                }
                else
                {
                    this.WriteBits(value);
                }
            }
        }


        /// <summary>
        /// The bitmap is kept by reference, not copied.
        /// </summary>
        public ImageData(Bitmap src)
        {
            this.image = src;
            switch (src.PixelFormat)
            {
                
                case PixelFormat.Format8bppIndexed:
                    this.pixelSize = 1;
                    break;
                case PixelFormat.Format32bppArgb:
                    this.pixelSize = 4;
                    break;
            }
 

        }
        /// <summary>
        /// Colors run row by row, so the pixel at (x, y) is at index y * Width + x.
        /// </summary>
        public Color[] GetColors()
        {
            Color[] colors = new Color[this.image.Width * this.image.Height];
            if (this.AllowUnmanaged())
            {
                colors = this.GetColorsUnmanaged();
            }
            else
            {
                int count = 0;

                for (int y = 0; y < image.Height; y++)
                {
                    for (int x = 0; x < image.Width; x++, count++)
                    {
                        colors[count] = image.GetPixel(x, y);
                    }
                }
            }

            return colors;
        }

        /// <summary>
        /// Locks the bitmap as 32bpp ARGB whatever its own format, so GDI+ converts indexed or
        /// other formats to four bytes a pixel before the copy.
        /// </summary>
        public Color[] GetColorsUnmanaged()
        {
            Color[] colors = new Color[this.image.Width * this.image.Height];

           

            //Boundary of the bitmap
            Rectangle rect = new Rectangle(0, 0, this.image.Width, this.image.Height);

            //lock all bits and get it as a byte array.
            BitmapData bd = this.image.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);


            // Sized from the locked stride; at four bytes a pixel each row is already a multiple
            // of four, so the stride equals 4 * Width and every group of four bytes maps to one
            // Color.
            byte[] bits = new byte[bd.Stride * this.image.Height];
            Marshal.Copy(bd.Scan0, bits, 0, bd.Stride * this.image.Height);

            //release the byte array
            this.image.UnlockBits(bd);


            //Return all pixes (32/8 bytes per pixel in the array)
            for (int i = 0; i < bits.Length; i += 4)
            {
                // Memory order is B, G, R, A, so bytes 10, 20, 30, 255 become alpha 255, red 30,
                // green 20, blue 10.
                colors[i/4] = Color.FromArgb(bits[i+3],bits[i+2],bits[i+1],bits[i]);
            }

            return colors;
        }


        //See Link for documentation about how to read/write
        //http://msdn.microsoft.com/en-us/library/system.drawing.imaging.bitmapdata.aspx
        public byte[] ReadBits()
        {

            // Four bytes a pixel, whatever the bitmap's own pixel format.
            byte[] bits = new byte[4 * this.image.Width * this.image.Height];
               
            // Running write position; it advances by four for each pixel.
            int count = 0;

            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    Color pixel = image.GetPixel(x, y);
                    
                    //4 Bytes because ARGB
                    bits[count++] = pixel.B;
                    bits[count++] = pixel.G;
                    bits[count++] = pixel.R;
                    bits[count++] = pixel.A;
                }
            }

                return bits;
        }

        /// <summary>
        /// Expects at least 4 * Width * Height bytes in the order ReadBits produces; a shorter
        /// array throws an index error part-way, leaving the earlier pixels already changed.
        /// </summary>
        public void WriteBits(byte[] bits)
        {

          

            int count = 0; 
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    image.SetPixel(x, y, Color.FromArgb(bits[count + 3], bits[count + 2], bits[count + 1], bits[count]));

                    //4 Bytes because ARGB
                    count += 4;
                }
            }

        }

        //Unmanaged code version to see difference and benchmark
        public byte[] ReadBitsUnmanaged()
        {

            //Boundary of the bitmap
            Rectangle rect = new Rectangle(0, 0, this.image.Width, this.image.Height);

            //lock all bits and get it as a byte array.
            BitmapData bd = this.image.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);


            // Same copy as GetColorsUnmanaged, but the raw bytes are returned instead of Colors.
            byte[] bits = new byte[bd.Stride * this.image.Height];
            Marshal.Copy(bd.Scan0, bits, 0, bd.Stride * this.image.Height);

            //release the byte array
            this.image.UnlockBits(bd);

            return bits;
        }

        /// <summary>
        /// Locks write-only as 32bpp ARGB, so the bytes are converted back into the bitmap's own
        /// format when it is unlocked.
        /// </summary>
        public void WriteBitsUnmanaged(byte[] bits)
        {

            //Boundary of the bitmap
            Rectangle rect = new Rectangle(0, 0, this.image.Width, this.image.Height);

            //lock all bits and get it as a byte array.
            BitmapData bd = this.image.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // Copies exactly Stride * Height bytes; the array must be at least that long or the
            // copy throws.
            Marshal.Copy(bits, 0, bd.Scan0, bd.Stride * this.image.Height);
            this.image.UnlockBits(bd);
        }

        /// <summary>
        /// Chooses between the Marshal.Copy path and the GetPixel/SetPixel path by asking whether
        /// the running code holds the unmanaged-code permission.
        /// </summary>
        private bool AllowUnmanaged()
        {
            return System.Security.SecurityManager.IsGranted(new SecurityPermission(SecurityPermissionFlag.UnmanagedCode));
        }

    }
}

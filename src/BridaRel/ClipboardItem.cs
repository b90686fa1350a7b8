/*
 * Turns clipboard images into bounded PNG bytes and back, and reads 32-bit CF_DIBV5 clipboard
 * blocks into bitmaps. ClipboardItem holds whatever form was read and owns the bitmap it disposes.
 * Decode redraws received pixels onto a fresh bitmap and re-encodes them through Encode. Both
 * directions therefore pass the same CheckSize side limit and the ExchangeOffer.FileLimit byte
 * limit. TryReadV5 also applies CheckSize before it allocates anything.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace BridaRel
{
    /// <summary>What was read from the clipboard: one file, text, PNG bytes or a bitmap.</summary>
    internal sealed class ClipboardItem : IDisposable
    {
        public string[] Files;
        public string Text;
        public byte[] Png;
        public Bitmap Image;

        /// <summary>
        /// Only the bitmap is released, and setting it to null makes a second Dispose call do
        /// nothing.
        /// </summary>
        public void Dispose() { if (Image != null) { Image.Dispose(); Image = null; } }
    }

    internal static class ClipboardPng
    {
        /// <summary>
        /// Beyond 8192 pixels a side a PNG can no longer be expected to fit in the 1 MiB exchange.
        /// </summary>
        internal static void CheckSize(int width, int height)
        {
            // Zero or negative sides are rejected as well, so a 0×100 image fails here just like a
            // 9000×10 one.
            if (width < 1 || height < 1 || width > 8192 || height > 8192)
                throw new InvalidDataException("La imagen es demasiado grande para enviarla (máximo 1 MiB).");
        }

        internal static byte[] Encode(Bitmap image)
        {
            CheckSize(image.Width, image.Height);
            using (MemoryStream png = new MemoryStream())
            {
                image.Save(png, ImageFormat.Png);
                // The byte limit can only be checked after encoding, because PNG size depends on
                // content and not only on dimensions.
                if (png.Length > ExchangeOffer.FileLimit) throw new InvalidDataException("La imagen PNG supera 1 MiB.");
                return png.ToArray();
            }
        }

        /// <summary>
        /// Only the pixels are kept: the image is redrawn on a new bitmap and encoded again, so
        /// none of the received chunks reach the clipboard.
        /// </summary>
        internal static Bitmap Decode(byte[] bytes, out byte[] safePng)
        {
            Bitmap copy = null;
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes, false))
                using (Image source = System.Drawing.Image.FromStream(stream, false, true))
                {
                    // Other formats that GDI+ can decode, such as JPEG, are refused here.
                    if (!source.RawFormat.Equals(ImageFormat.Png)) throw new InvalidDataException("La imagen recibida no es un PNG.");
                    CheckSize(source.Width, source.Height);
                    // A 32bpp ARGB target keeps any transparency from the source when it is drawn.
                    copy = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(copy)) g.DrawImage(source, 0, 0, source.Width, source.Height);
                }
                // Encode can throw InvalidDataException on the byte limit, and the general catch
                // below then disposes the copy before rethrowing.
                safePng = Encode(copy);
                return copy;
            }
            catch (ArgumentException)
            {
                // GDI+ reports undecodable data as ArgumentException, so callers only need to
                // handle InvalidDataException.
                if (copy != null) copy.Dispose();
                throw new InvalidDataException("La imagen recibida no es un PNG válido.");
            }
            catch
            {
                if (copy != null) copy.Dispose();
                throw;
            }
        }
    }

    internal static class ClipboardDib
    {
        /// <summary>
        /// Reads a CF_DIBV5 block of 32 bits per pixel in BGRA order; any other layout gives null
        /// so that the caller falls back to CF_BITMAP.
        /// </summary>
        internal static Bitmap TryReadV5(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return null;
            IntPtr data = GlobalLock(handle);
            if (data == IntPtr.Zero) return null;
            try
            {
                // The block's real size bounds every read below, including the header checks and
                // the pixel rows.
                long size = (long)(ulong)GlobalSize(handle);
                int header = Marshal.ReadInt32(data, 0), width = Marshal.ReadInt32(data, 4), height = Marshal.ReadInt32(data, 8);
                int bits = Marshal.ReadInt16(data, 14), compression = Marshal.ReadInt32(data, 16);
                // 124 is the BITMAPV5HEADER size, and compression 0 is BI_RGB while 3 is
                // BI_BITFIELDS.
                if (size < 124 || header < 124 || bits != 32 || (compression != 0 && compression != 3)) return null;
                // The masks at offsets 40, 44 and 48 must describe red, green and blue in BGRA
                // byte order.
                if (compression == 3 && (Marshal.ReadInt32(data, 40) != 0xFF0000 || Marshal.ReadInt32(data, 44) != 0xFF00 || Marshal.ReadInt32(data, 48) != 0xFF)) return null;
                // Alpha is kept only when BI_BITFIELDS declares an alpha mask; otherwise the
                // pixels are forced opaque below.
                bool alpha = compression == 3 && Marshal.ReadInt32(data, 52) == unchecked((int)0xFF000000);
                int rows = Math.Abs(height);
                ClipboardPng.CheckSize(width, rows);
                // Long arithmetic avoids overflow. For example, 8192×4×8192 = 268,435,456 bytes
                // plus the header must fit within size. 32-bit rows need no padding.
                if (header + (long)width * 4 * rows > size) return null;
                Bitmap image = new Bitmap(width, rows, PixelFormat.Format32bppArgb);
                BitmapData target = image.LockBits(new Rectangle(0, 0, width, rows), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    byte[] line = new byte[width * 4];
                    for (int y = 0; y < rows; y++)
                    {
                        // A positive height means the rows are stored bottom-up.
                        Marshal.Copy(IntPtr.Add(data, header + (height > 0 ? rows - 1 - y : y) * line.Length), line, 0, line.Length);
                        if (!alpha) for (int x = 3; x < line.Length; x += 4) line[x] = 255;
                        // Each row is written at Scan0 plus y times Stride, not at a packed
                        // offset.
                        Marshal.Copy(line, 0, IntPtr.Add(target.Scan0, y * target.Stride), line.Length);
                    }
                }
                finally { image.UnlockBits(target); }
                return image;
            }
            finally { GlobalUnlock(handle); }
        }

        /// <summary>
        /// The handle is locked before reading and unlocked in the finally block, so the pointer is
        /// only used while locked.
        /// </summary>
        [DllImport("kernel32.dll")] static extern UIntPtr GlobalSize(IntPtr memory);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr memory);
        [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr memory);
    }
}

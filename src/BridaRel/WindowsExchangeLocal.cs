/*
 * Reads and writes the Windows clipboard through Win32 calls and offers a save-file prompt.
 * Available opens the clipboard, records its sequence number and reports which kinds are present;
 * ReadClipboard must receive that number and fails if the clipboard changed in between. Reading
 * tries a single copied file, Unicode text, the registered PNG format, a version-5 DIB and finally
 * a plain bitmap, with limits on text length, file-name length and PNG size. Writing uses the
 * Windows Forms clipboard API instead.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace BridaRel {
  internal sealed class WindowsExchangeLocal : IExchangeLocal {
    /// <summary>
    /// Standard clipboard format numbers for CF_BITMAP, CF_UNICODETEXT, CF_HDROP and CF_DIBV5.
    /// </summary>
    const uint BitmapFormat = 2, UnicodeText = 13, FileDrop = 15, DibV5 = 17;

    public ClipboardKind Available(out uint version)
    {
      uint png = RegisterClipboardFormat("PNG");
      if (!OpenClipboard(IntPtr.Zero)) throw new IOException("El portapapeles está ocupado. Inténtalo otra vez.");
      try {
        version = GetClipboardSequenceNumber();
        // A file drop wins outright; otherwise text and image flags combine, so content holding
        // both reports Text | Image.
        if (IsClipboardFormatAvailable(FileDrop)) return ClipboardKind.File;
        ClipboardKind available = IsClipboardFormatAvailable(UnicodeText) ? ClipboardKind.Text : ClipboardKind.None;
        if ((png != 0 && IsClipboardFormatAvailable(png)) || IsClipboardFormatAvailable(DibV5) || IsClipboardFormatAvailable(BitmapFormat)) available |= ClipboardKind.Image;
        return available;
      } finally { CloseClipboard(); }
    }

    public ClipboardItem ReadClipboard(ClipboardKind kind, uint version)
    {
      uint png = RegisterClipboardFormat("PNG");
      if (!OpenClipboard(IntPtr.Zero)) throw new IOException("El portapapeles está ocupado. Inténtalo otra vez.");
      try {
        // Compares with the number from Available, so what is read is what was offered.
        if (GetClipboardSequenceNumber() != version) throw new IOException("El portapapeles cambió. Pulsa Enviar portapapeles de nuevo.");
        if (kind == ClipboardKind.File && IsClipboardFormatAvailable(FileDrop)) {
          IntPtr drop = GetClipboardData(FileDrop);
          // Index 0xffffffff makes DragQueryFile return the file count; anything but exactly one
          // file is refused.
          if (drop == IntPtr.Zero || DragQueryFile(drop, 0xffffffff, null, 0) != 1) throw new InvalidDataException("Copia un solo archivo por envío.");
          uint length = DragQueryFile(drop, 0, null, 0);
          if (length == 0 || length >= 32768) throw new IOException("Windows no pudo leer el nombre del archivo.");
          // With a null buffer the call returned the name length without its terminator, so the
          // buffer gets one extra slot.
          StringBuilder path = new StringBuilder((int)length + 1);
          if (DragQueryFile(drop, 0, path, (uint)path.Capacity) != length) throw new IOException("Windows no pudo leer el archivo copiado.");
          return new ClipboardItem { Files = new[] { path.ToString() } };
        }
        if (kind == ClipboardKind.Text && IsClipboardFormatAvailable(UnicodeText)) return new ClipboardItem { Text = ReadMemory(UnicodeText, ReadUnicode) };
        if (kind == ClipboardKind.Image && png != 0 && IsClipboardFormatAvailable(png)) return new ClipboardItem { Png = ReadMemory(png, ReadPng) };
        // If the DIBV5 data cannot be used, reading falls through to the plain bitmap format.
        if (kind == ClipboardKind.Image && IsClipboardFormatAvailable(DibV5)) { var dib = ClipboardDib.TryReadV5(GetClipboardData(DibV5)); if (dib != null) return new ClipboardItem { Image = dib }; }
        if (kind == ClipboardKind.Image && IsClipboardFormatAvailable(BitmapFormat)) {
          IntPtr bitmap = GetClipboardData(BitmapFormat); BitmapInfo info;
          // GetObjectW fills the BITMAP layout so width and height are checked before a managed
          // copy is made.
          if (bitmap == IntPtr.Zero || GetBitmapInfo(bitmap, Marshal.SizeOf(typeof(BitmapInfo)), out info) == 0) throw new IOException("Windows no pudo leer la imagen.");
          ClipboardPng.CheckSize(info.Width, info.Height);
          return new ClipboardItem { Image = Image.FromHbitmap(bitmap) };
        }
        throw new InvalidDataException("Copia texto, una imagen o un archivo para enviarlo.");
      } finally { CloseClipboard(); }
    }

    static T ReadMemory<T>(uint format, Func<IntPtr, ulong, T> read)
    {
      // GlobalSize gives the allocation size, which can exceed the data; each reader finds the
      // real end itself.
      IntPtr memory = GetClipboardData(format); ulong capacity = (ulong)GlobalSize(memory);
      if (memory == IntPtr.Zero || capacity == 0) throw new IOException("Windows no pudo leer el contenido copiado.");
      IntPtr source = GlobalLock(memory);
      if (source == IntPtr.Zero) throw new IOException("Windows no pudo abrir el contenido copiado.");
      try { return read(source, capacity); } finally { GlobalUnlock(memory); }
    }

    internal static string ReadUnicode(IntPtr source, ulong capacity)
    {
      // Scans at most 32769 UTF-16 units for the terminator, so text of up to 32768 characters
      // passes. Example: 20 bytes give 10 units, and with no zero among them the text is reported
      // incomplete.
      int units = (int)Math.Min(capacity / 2, 32769UL);
      for (int i = 0; i < units; ++i) if (Marshal.ReadInt16(source, i * 2) == 0) return Marshal.PtrToStringUni(source, i);
      throw units > 32768 ? new InvalidDataException("El texto supera los 32 KiB permitidos.") : new InvalidDataException("El texto Unicode está incompleto.");
    }

    internal static byte[] ReadPng(IntPtr source, ulong capacity)
    {
      int total = (int)Math.Min(capacity, (ulong)ExchangeOffer.FileLimit);
      // Chunks follow the 8-byte PNG signature; each has a 4-byte big-endian length, a 4-byte
      // type, the data and a 4-byte CRC, hence 12 + size.
      int offset = 8;
      while (offset <= total - 12) {
        uint size = ((uint)Marshal.ReadByte(source, offset) << 24) | ((uint)Marshal.ReadByte(source, offset + 1) << 16) | ((uint)Marshal.ReadByte(source, offset + 2) << 8) | Marshal.ReadByte(source, offset + 3);
        // A chunk ending past FileLimit is rejected as too large; one that only runs past the
        // allocation stops the walk as incomplete.
        if (size > (uint)(ExchangeOffer.FileLimit - offset - 12)) throw new InvalidDataException("La imagen PNG supera 1 MiB.");
        if (size > (uint)(total - offset - 12)) break;
        bool iend = Marshal.ReadInt32(source, offset + 4) == 0x444e4549;
        // Example: a 13-byte header chunk at offset 8 moves offset to 33.
        offset += 12 + (int)size;
        if (iend) {
          if (size != 0) break;
          // An empty IEND chunk ends the image; bytes after it are not copied.
          byte[] data = new byte[offset]; Marshal.Copy(source, data, 0, data.Length); return data;
        }
      }
      throw new InvalidDataException("La imagen no es un PNG completo.");
    }

    public void CopyText(string value) { Clipboard.SetText(value, TextDataFormat.UnicodeText); }

    public void CopyImage(Bitmap image, byte[] safePng)
    {
      using (MemoryStream png = new MemoryStream(safePng, false)) {
        DataObject data = new DataObject();
        // The raw PNG bytes go under the registered PNG format beside a standard bitmap.
        data.SetData("PNG", false, png);
        data.SetImage(image);
        // true keeps the data on the clipboard after the application exits.
        Clipboard.SetDataObject(data, true);
      }
    }

    public string ChooseSavePath(Form owner, string suggestedName)
    {
      // Returns null when the dialog is cancelled; no overwrite confirmation is shown.
      using (SaveFileDialog dialog = new SaveFileDialog { Title = "Guardar archivo recibido en un archivo nuevo", FileName = suggestedName, AddExtension = false, RestoreDirectory = true, OverwritePrompt = false })
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : null;
    }

    /// <summary>
    /// Field order and types mirror the Win32 BITMAP structure that GetObjectW writes.
    /// </summary>
    struct BitmapInfo { public int Type, Width, Height, WidthBytes; public ushort Planes, BitsPixel; public IntPtr Bits; }

    [DllImport("user32.dll")] static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll")] static extern bool CloseClipboard();
    [DllImport("user32.dll")] static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll")] static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")] static extern IntPtr GetClipboardData(uint format);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterClipboardFormat(string name);
    [DllImport("kernel32.dll")] static extern UIntPtr GlobalSize(IntPtr memory);
    [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr memory);
    [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr memory);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern uint DragQueryFile(IntPtr drop, uint index, StringBuilder path, uint count);
    [DllImport("gdi32.dll", EntryPoint = "GetObjectW")] static extern int GetBitmapInfo(IntPtr bitmap, int count, out BitmapInfo info);
  }
}

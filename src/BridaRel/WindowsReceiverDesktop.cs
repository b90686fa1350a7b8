using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace BridaRel
{
    /// <summary>The receiver's screens: captures one as JPEG and injects the operator's clicks.</summary>
    internal sealed class WindowsReceiverDesktop : IReceiverDesktop
    {
        /// <summary>
        /// Frames are scaled to fit this size and the JPEG quality lowered until it stays under
        /// 512 KiB, so its base64 stays well under the service's 1 MiB answers.
        /// </summary>
        const int MaxWidth = 1600, MaxHeight = 1000, MaxJpeg = 512 * 1024;

        public ReceiverFrame Capture(int monitorIndex, CancellationToken cancel)
        {
            Screen[] screens = Screen.AllScreens;
            int index = monitorIndex >= 0 && monitorIndex < screens.Length ? monitorIndex : 0;
            Rectangle bounds = screens[index].Bounds;
            double scale = Math.Min(1.0, Math.Min((double)MaxWidth / bounds.Width, (double)MaxHeight / bounds.Height));
            Size size = new Size(Math.Max(1, (int)(bounds.Width * scale)), Math.Max(1, (int)(bounds.Height * scale)));
            byte[] jpeg;
            using (Bitmap shot = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb))
            using (Bitmap frame = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                cancel.ThrowIfCancellationRequested();
                using (Graphics g = Graphics.FromImage(frame))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.DrawImage(shot, 0, 0, size.Width, size.Height);
                }
                ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                long quality = 75;
                do
                {
                    using (EncoderParameters options = new EncoderParameters(1))
                    using (MemoryStream stream = new MemoryStream())
                    {
                        options.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                        frame.Save(stream, codec, options);
                        jpeg = stream.ToArray();
                    }
                    quality -= 20;
                } while (jpeg.Length > MaxJpeg && quality > 0);
            }
            if (jpeg.Length > MaxJpeg) throw new InvalidOperationException("La imagen del monitor es demasiado grande para enviarla.");
            return new ReceiverFrame {
                Jpeg = Convert.ToBase64String(jpeg), MonitorIndex = index,
                Monitors = screens.Select((s, i) => "Monitor " + (i + 1) + " · " + s.Bounds.Width + " × " + s.Bounds.Height + (s.Primary ? " · principal" : "")).ToArray(),
                Topology = string.Join(";", screens.Select(s => s.Bounds.ToString()))
            };
        }

        public void Click(ReceiverFrame frame, bool right, double x, double y)
        {
            Screen[] screens = Screen.AllScreens;
            if (frame.MonitorIndex < 0 || frame.MonitorIndex >= screens.Length) return;
            Rectangle bounds = screens[frame.MonitorIndex].Bounds, desk = SystemInformation.VirtualScreen;
            // The fractions of the frame become a pixel of its screen, then the 0..65535 range of
            // the whole virtual desktop that SendInput takes with MOUSEEVENTF_VIRTUALDESK.
            double px = bounds.X + x * (bounds.Width - 1), py = bounds.Y + y * (bounds.Height - 1);
            int dx = (int)Math.Round((px - desk.X) * 65535 / Math.Max(1, desk.Width - 1));
            int dy = (int)Math.Round((py - desk.Y) * 65535 / Math.Max(1, desk.Height - 1));
            const uint move = 0x0001, absolute = 0x8000, virtualDesk = 0x4000;
            uint down = right ? 0x0008u : 0x0002u, up = right ? 0x0010u : 0x0004u;
            Input[] inputs = {
                new Input { Mouse = new MouseInput { Dx = dx, Dy = dy, Flags = move | absolute | virtualDesk | down } },
                new Input { Mouse = new MouseInput { Dx = dx, Dy = dy, Flags = move | absolute | virtualDesk | up } }
            };
            SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Input)));
        }

        [StructLayout(LayoutKind.Sequential)]
        struct MouseInput { public int Dx, Dy; public uint MouseData, Flags, Time; public IntPtr ExtraInfo; }

        /// <summary>Type 0 is INPUT_MOUSE; the mouse member is the widest of the union.</summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Input { public uint Type; public MouseInput Mouse; }

        [DllImport("user32.dll")]
        static extern uint SendInput(uint count, Input[] inputs, int size);
    }
}

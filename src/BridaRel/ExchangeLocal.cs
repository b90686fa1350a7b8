/*
 * Declares combinable clipboard-kind flags and two interfaces. One covers local clipboard reading
 * and copying plus choosing a save path; the other covers capturing a monitor frame and clicking
 * at a position in it.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BridaRel
{
    /// <summary>
    /// Each value is a distinct bit, so kinds combine: Text | Image is 3, and None (0) means no
    /// kind.
    /// </summary>
    [Flags]
    internal enum ClipboardKind
    {
        None = 0,
        Text = 1,
        Image = 2,
        File = 4
    }

    internal interface IExchangeLocal
    {
        ClipboardKind Available(out uint version);
        ClipboardItem ReadClipboard(ClipboardKind kind, uint version);
        void CopyText(string text);
        void CopyImage(Bitmap image, byte[] png);
        string ChooseSavePath(Form owner, string suggestedName);
    }

    internal interface IReceiverDesktop
    {
        ReceiverFrame Capture(int monitorIndex, CancellationToken cancel);
        void Click(ReceiverFrame frame, bool right, double x, double y);
    }
}

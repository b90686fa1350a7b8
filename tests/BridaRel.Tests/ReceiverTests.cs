/*
 * Tests of the receiver page against a fresh stub service. Activation must show a code of three
 * groups of four hex digits, which the copy button puts on the clipboard. Stopping must clear the
 * code, after which the service refuses requests to it. A service that accepts connections but
 * never replies must stop reception with a reason. Capture must fall back to the first monitor for
 * an out-of-range index, and the preview dialog must list every screen.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalnelixBusiness;
using Xunit;

namespace BridaRel.Tests
{
    public class ReceiverTests
    {
        [Fact]
        public void ActivatingReceptionShowsAnIdThatCanBeCopied()
        {
            using (var service = new Service())
                Gui.Run(async () => {
                    var page = new ReceiverPage(() => service.Url);
                    Gui.Host(page);
                    // The copy button is taken as the last Button among startReceiver's siblings.
                    // Cast throws if that parent holds any other kind of control.
                    var copy = page.Controls.Find("startReceiver", true).Single().Parent.Controls.Cast<Button>().Last();
                    Assert.False(copy.Enabled);
                    Gui.Find<Button>(page, "startReceiver").PerformClick();
                    var id = Gui.Find<TextBox>(page, "receiverId");
                    await Gui.Until(() => id.TextLength > 0, "the ID");
                    // \A and \z anchor the whole text: "1A2B-3C4D-5E6F" passes, while lowercase
                    // hex or extra characters fail.
                    Assert.Matches(new Regex(@"\A[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}\z"), id.Text);
                    Assert.True(copy.Enabled);
                    copy.PerformClick();
                    Assert.Equal(id.Text, Clipboard.GetText());
                });
        }

        [Fact]
        public void StoppingClearsTheIdAndReleasesTheReceiverOnTheService()
        {
            using (var service = new Service())
                Gui.Run(async () => {
                    var page = new ReceiverPage(() => service.Url);
                    Gui.Host(page);
                    Gui.Find<Button>(page, "startReceiver").PerformClick();
                    var id = Gui.Find<TextBox>(page, "receiverId");
                    await Gui.Until(() => id.TextLength > 0, "the ID");
                    // The code is kept to show, after stopping, that the service no longer knows
                    // it.
                    string code = id.Text;
                    Gui.Find<Button>(page, "stopReceiver").PerformClick();
                    await Gui.Until(() => id.TextLength == 0, "the stop");
                    Assert.Equal("Recepción detenida.", Gui.Find<Label>(page, "receiverStatus").Text);
                    // A service that never answers stops reception with a reason, not as a plain stop.
                    var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                    silent.Start();
                    var stalled = new ReceiverPage(() => "http://127.0.0.1:" + ((System.Net.IPEndPoint)silent.LocalEndpoint).Port + "/");
                    Gui.Host(stalled);
                    Gui.Find<Button>(stalled, "startReceiver").PerformClick();
                    var reason = Gui.Find<Label>(stalled, "receiverStatus");
                    await Gui.Until(() => reason.Text.StartsWith("Recepción detenida"), "the timeout");
                    // The status must begin like a plain stop but carry more than that bare
                    // sentence.
                    Assert.NotEqual("Recepción detenida.", reason.Text);
                    silent.Stop();
                    // The second account's device token is used to request the stopped code.
                    string token = (await service.Login(Service.Luis, Service.LuisKey))[0];
                    // The service's error reaches the caller through Wire as its code and message.
                    var refused = await Assert.ThrowsAsync<ApiException>(() => service.Call("POST", "v1/requests", new { receiverId = code, membershipId = "m-luis-sur" }, token));
                    Assert.Equal("receiver_not_found", refused.Code);
                    Assert.Equal("Comprueba el ID que aparece en el equipo receptor.", refused.Message);
                });
        }

        [Fact]
        public void PreviewShowsTheLocalMonitorAndCaptureFallsBackToTheFirstScreen()
        {
            // Asking for monitor 7 must come back as monitor 0, with the monitor list still naming
            // every screen.
            var frame = new WindowsReceiverDesktop().Capture(7, CancellationToken.None);
            Assert.Equal(0, frame.MonitorIndex);
            Assert.Equal(Screen.AllScreens.Length, frame.Monitors.Length);
            using (var image = DesktopWindow.DecodeJpeg(frame.Jpeg))
                Assert.Equal((double)Screen.AllScreens[0].Bounds.Width / Screen.AllScreens[0].Bounds.Height, (double)image.Width / image.Height, 2);
            Gui.Run(async () => {
                var page = new ReceiverPage(() => "http://127.0.0.1:9/");
                Gui.Host(page);
                // The wait starts before the click so it is already polling when the dialog
                // appears.
                var shown = Gui.Until(() => Application.OpenForms.OfType<LocalPreviewDialog>().Any(d => Gui.Find<PictureBox>(d, "PreviewImage").Image != null), "the preview");
                // The continuation runs on the UI thread. A failed assertion faults closed, and
                // awaiting it fails the test.
                var closed = shown.ContinueWith(t => {
                    var dialog = Application.OpenForms.OfType<LocalPreviewDialog>().Single();
                    Assert.Equal(Screen.AllScreens.Length, Gui.Find<ComboBox>(dialog, "PreviewMonitor").Items.Count);
                    dialog.Close();
                }, TaskScheduler.FromCurrentSynchronizationContext());
                // If the dialog is shown modally, PerformClick returns only after it closes, which
                // is why the wait and close were set up first.
                Gui.Find<Button>(page, "previewMonitors").PerformClick();
                await closed;
            });
        }
    }
}

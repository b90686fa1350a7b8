/*
 * End-to-end tests of a remote session between a receiver page and an operator page, each on its
 * own form in one process against one stub service. Open builds both sides, with the receiver
 * using a RecordingDesktop so clicks are stored rather than applied. Ask activates reception, has
 * the operator request that code, waits until the receiver shows the request, and presses the
 * given answer button. The tests cover click forwarding and mapping, view-only sessions and
 * refusal, clipboard and file exchange, a malformed frame with monitor choice, and closing the
 * main window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BridaRel.Tests
{
    public class SessionTests
    {
        sealed class Sides
        {
            public Service Service;
            public RecordingDesktop Desktop = new RecordingDesktop();
            public ReceiverPage Receiver;
            public OperatorPage Operator;
        }

        static async Task<Sides> Open(Service service)
        {
            var sides = new Sides { Service = service };
            // Passing the recorder as the desktop keeps captures real but records clicks.
            sides.Receiver = new ReceiverPage(() => service.Url, sides.Desktop);
            Gui.Host(sides.Receiver);
            sides.Operator = await Gui.Operator(service, Service.Ana, Service.AnaKey);
            return sides;
        }

        /// <summary>The receiver activates, the operator asks for its ID, and the receiver answers.</summary>
        static async Task<DesktopWindow> Ask(Sides sides, string answer)
        {
            Gui.Find<Button>(sides.Receiver, "startReceiver").PerformClick();
            var id = Gui.Find<TextBox>(sides.Receiver, "receiverId");
            await Gui.Until(() => id.TextLength > 0, "the ID");
            // The count is taken first so a viewer left by an earlier Ask is not taken for the new
            // one; Last then picks the newest.
            int open = Application.OpenForms.OfType<DesktopWindow>().Count();
            Gui.Find<TextBox>(sides.Operator, "OperatorReceiverId").Text = id.Text;
            Gui.Find<Button>(sides.Operator, "RequestAccess").PerformClick();
            await Gui.Until(() => Application.OpenForms.OfType<DesktopWindow>().Count() > open, "the viewer");
            var viewer = Application.OpenForms.OfType<DesktopWindow>().Last();
            // Right after the request, the new viewer must be waiting for acceptance.
            Assert.Equal("Esperando a que el otro equipo acepte la solicitud…", Gui.Find<Label>(viewer, "ViewerStatus").Text);
            await Gui.Until(() => Gui.Find<Label>(sides.Receiver, "requestedBy").Text == Service.Ana + " · Clínica Norte", "the request");
            // answer is a button name, such as approveClicks, approveView or denyRequest.
            Gui.Find<Button>(sides.Receiver, answer).PerformClick();
            return viewer;
        }

        static Point At(PictureBox screen, double x, double y)
        {
            Size image = screen.Image.Size, box = screen.ClientSize;
            // Maps image fractions to client points of a picture box that zooms while keeping the
            // aspect ratio. The scale is the smaller ratio and the image is centred. For an
            // 800x600 image in a 900x600 box the scale is 1 and the side margin 50, so (0.25,
            // 0.75) gives (250, 450).
            float scale = Math.Min((float)box.Width / image.Width, (float)box.Height / image.Height);
            return new Point((int)((box.Width - image.Width * scale) / 2 + x * image.Width * scale), (int)((box.Height - image.Height * scale) / 2 + y * image.Height * scale));
        }

        [Fact]
        public void AllowedClicksReachTheReceiverAndClosingTheViewerEndsTheSession()
        {
            using (var service = new Service())
                Gui.Run(async () => {
                    var sides = await Open(service);
                    string code = null;
                    var viewer = await Ask(sides, "approveClicks");
                    // Subscribed after the answer button was pressed. The assertion below needs
                    // SessionAccepted to fire afterwards with the stable and short receiver ids.
                    viewer.SessionAccepted += (stable, receiver) => code = stable + " " + receiver;
                    var screen = Gui.Find<PictureBox>(viewer, "RemoteScreen");
                    await Gui.Until(() => screen.Image != null, "the shared screen");
                    Assert.Equal(viewer.StableReceiverId + " " + viewer.ReceiverId, code);
                    // Accepting opens a sharing banner on the receiver's side.
                    Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Text == "Galnelix · Compartiendo pantalla");
                    Point point = At(screen, 0.25, 0.75);
                    Gui.ClickAt(screen, MouseButtons.Right, point.X, point.Y);
                    // The recorded entry is [1 for right, x, y]. Getting 0.25 and 0.75 back to two
                    // decimals shows the viewer turns client points into image fractions.
                    await Gui.Until(() => sides.Desktop.Clicks.Count == 1, "the click");
                    Assert.Equal(1, sides.Desktop.Clicks[0][0]);
                    Assert.Equal(0.25, sides.Desktop.Clicks[0][1], 2);
                    Assert.Equal(0.75, sides.Desktop.Clicks[0][2], 2);
                    viewer.Close();
                    var status = Gui.Find<Label>(sides.Receiver, "receiverStatus");
                    // Closing the viewer must reach the receiver, which shows the end and clears
                    // its ID.
                    await Gui.Until(() => status.Text == "La sesión terminó. Puedes volver a activar la recepción.", "the receiver's end");
                    Assert.Equal("", Gui.Find<TextBox>(sides.Receiver, "receiverId").Text);
                });
        }

        [Fact]
        public void ViewOnlySendsNoClicksTheBannerStopsItAndARefusalEndsTheViewer()
        {
            using (var service = new Service())
                Gui.Run(async () => {
                    var sides = await Open(service);
                    var viewer = await Ask(sides, "approveView");
                    var screen = Gui.Find<PictureBox>(viewer, "RemoteScreen");
                    await Gui.Until(() => screen.Image != null, "the shared screen");
                    // A left click at the centre is not forwarded in a view-only session, and the
                    // status says why.
                    Gui.ClickAt(screen, MouseButtons.Left, screen.Width / 2, screen.Height / 2);
                    Assert.Equal("El receptor autorizó solo la vista. Los clics no se envían.", Gui.Find<Label>(viewer, "ViewerStatus").Text);
                    Form banner = Application.OpenForms.Cast<Form>().Single(f => f.Text == "Galnelix · Compartiendo pantalla");
                    // The banner's stop button ends the session from the receiver's side, and the
                    // viewer then marks itself ended.
                    Gui.Button(banner, "Detener ahora").PerformClick();
                    await Gui.Until(() => viewer.Ended, "the end of the session");
                    Assert.Equal("La sesión terminó.", Gui.Find<Label>(viewer, "ViewerStatus").Text);
                    // No click reached the recorder during the whole view-only session.
                    Assert.Empty(sides.Desktop.Clicks);
                    // A second Ask on the same pages checks that a denial ends that viewer with
                    // the refusal text.
                    var refused = await Ask(sides, "denyRequest");
                    await Gui.Until(() => refused.Ended, "the refusal");
                    Assert.Equal("El receptor rechazó la solicitud.", Gui.Find<Label>(refused, "ViewerStatus").Text);
                });
        }

        /// <summary>The machine's clipboard, saving received files where the test says.</summary>
        sealed class SavingLocal : IExchangeLocal
        {
            readonly WindowsExchangeLocal real = new WindowsExchangeLocal();
            public string Path;
            public ClipboardKind Available(out uint version) { return real.Available(out version); }
            public ClipboardItem ReadClipboard(ClipboardKind kind, uint version) { return real.ReadClipboard(kind, version); }
            public void CopyText(string text) { real.CopyText(text); }
            public void CopyImage(Bitmap image, byte[] png) { real.CopyImage(image, png); }
            /// <summary>
            /// Returns the test's fixed path instead of asking. A second save of the same file
            /// therefore hits an existing name.
            /// </summary>
            public string ChooseSavePath(Form owner, string suggestedName) { return Path; }
        }

        [Fact]
        public void ExchangeCopiesTextAndAnImageOnTheReceiverAndSavesAFileOnlyUnderANewName()
        {
            // A unique temporary folder holds the source files and the saved file.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The accent and the check mark test that non-ASCII text survives the round trip.
            File.WriteAllText(Path.Combine(folder, "nota.txt"), "Hola, técnico ✓");
            File.WriteAllText(Path.Combine(folder, "informe.txt"), "Informe del equipo");
            var local = new SavingLocal { Path = Path.Combine(folder, "recibido.txt") };
            using (var service = new Service())
                Gui.Run(async () => {
                    var sides = await Open(service);
                    var viewer = await Ask(sides, "approveView");
                    await Gui.Until(() => viewer.SessionId != null, "the session");
                    // Reads the viewer's private exchange field by reflection to open the
                    // operator's exchange window with SavingLocal.
                    var channel = (SessionExchange)typeof(DesktopWindow).GetField("exchange", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(viewer);
                    channel.Open(viewer, local);
                    Form operatorSide = Application.OpenForms.Cast<Form>().Single(f => f.Name == "SessionExchange");
                    // The variable points at a file whose content the assertions below expect to
                    // be sent. It is cleared once the offer is out so it cannot affect later
                    // sends.
                    Environment.SetEnvironmentVariable("GALNELIX_CLIPBOARD_TEXT", Path.Combine(folder, "nota.txt"));
                    Gui.Find<Button>(operatorSide, "ExchangeSendText").PerformClick();
                    await Gui.Until(() => Gui.Find<Label>(operatorSide, "ExchangeStatus").Text.StartsWith("Texto enviado"), "the text offer");
                    Environment.SetEnvironmentVariable("GALNELIX_CLIPBOARD_TEXT", null);
                    var open = Gui.Find<Button>(sides.Receiver, "ReceiverExchange");
                    // The receiver's exchange button shows the number of pending offers.
                    await Gui.Until(() => open.Text == "Intercambio (1)", "the receiver's notice");
                    open.PerformClick();
                    // The second exchange form is the receiver's.
                    Form receiverSide = Application.OpenForms.Cast<Form>().Single(f => f.Name == "SessionExchange" && f != operatorSide);
                    Gui.Find<Button>(receiverSide, "ExchangeAccept").PerformClick();
                    await Gui.Until(() => Gui.Find<Label>(receiverSide, "ExchangeStatus").Text == "Texto copiado al portapapeles.", "the copy");
                    Assert.Equal("Hola, técnico ✓", Clipboard.GetText());
                    // A blank 40x30 PNG is sent through the same button. The receiver's inbox must
                    // describe it as a PNG image.
                    using (var picture = new Bitmap(40, 30)) picture.Save(Path.Combine(folder, "foto.png"), System.Drawing.Imaging.ImageFormat.Png);
                    Environment.SetEnvironmentVariable("GALNELIX_CLIPBOARD_PNG", Path.Combine(folder, "foto.png"));
                    Gui.Find<Button>(operatorSide, "ExchangeSendText").PerformClick();
                    await Gui.Until(() => Gui.Find<Label>(receiverSide, "ExchangeInbox").Text.StartsWith("Imagen PNG"), "the image offer");
                    Environment.SetEnvironmentVariable("GALNELIX_CLIPBOARD_PNG", null);
                    Gui.Find<Button>(receiverSide, "ExchangeAccept").PerformClick();
                    await Gui.Until(() => Gui.Find<Label>(receiverSide, "ExchangeStatus").Text.Length > 0, "the image copy");
                    Assert.Equal("Imagen copiada al portapapeles.", Gui.Find<Label>(receiverSide, "ExchangeStatus").Text);
                    Environment.SetEnvironmentVariable("GALNELIX_CLIPBOARD_FILE", Path.Combine(folder, "informe.txt"));
                    // The same file is sent from receiver to operator twice. The first accept
                    // writes the fixed path; the second finds it already there and asks for a new
                    // name.
                    for (int round = 0; round < 2; round++)
                    {
                        Gui.Find<Button>(receiverSide, "ExchangeSendText").PerformClick();
                        await Gui.Until(() => Gui.Find<Label>(operatorSide, "ExchangeInbox").Text.StartsWith("informe.txt"), "the file offer");
                        Gui.Find<Button>(operatorSide, "ExchangeAccept").PerformClick();
                        await Gui.Until(() => Gui.Find<Label>(operatorSide, "ExchangeStatus").Text.Length > 0, "the answer");
                    }
                    Environment.SetEnvironmentVariable("GALNELIX_CLIPBOARD_FILE", null);
                    Assert.Equal("Ya existe un archivo con ese nombre. Elige uno nuevo.", Gui.Find<Label>(operatorSide, "ExchangeStatus").Text);
                    // The saved file still holds the first content, so the second accept did not
                    // overwrite it.
                    Assert.Equal("Informe del equipo", File.ReadAllText(local.Path));
                });
        }

        [Fact]
        public void ABadFrameIsNamedAndTheMonitorTheOperatorChoosesReachesTheReceiver()
        {
            using (var service = new Service())
                Gui.Run(async () => {
                    var page = await Gui.Operator(service, Service.Ana, Service.AnaKey);
                    // The receiver is played straight on the service, so the test can post frames
                    // of its own.
                    string[] receiver = await service.Receiver();
                    var viewer = await Sessions.Accepted(page, service, receiver);
                    string jpeg, png;
                    using (var image = new Bitmap(8, 6))
                    using (var stream = new MemoryStream()) {
                        image.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg); jpeg = Convert.ToBase64String(stream.ToArray());
                        // SetLength(0) empties the stream so the PNG encoding does not follow the
                        // JPEG bytes.
                        stream.SetLength(0); image.Save(stream, System.Drawing.Imaging.ImageFormat.Png); png = Convert.ToBase64String(stream.ToArray());
                    }
                    // PNG bytes in the jpeg field must be reported as a format error by the
                    // viewer.
                    await service.Call("POST", "v1/receiver/frame", new { sessionId = viewer.SessionId, jpeg = png, monitors = new[] { "Izquierdo" }, monitorIndex = 0 }, receiver[1]);
                    await Gui.Until(() => Gui.Find<Label>(viewer, "ViewerStatus").Text == "La imagen recibida no es un JPEG.", "the bad frame named");
                    // A real JPEG listing two monitors must fill and enable the chooser.
                    await service.Call("POST", "v1/receiver/frame", new { sessionId = viewer.SessionId, jpeg, monitors = new[] { "Izquierdo", "Derecho" }, monitorIndex = 0 }, receiver[1]);
                    var chooser = Gui.Find<ComboBox>(viewer, "ViewerMonitor");
                    await Gui.Until(() => chooser.Items.Count == 2 && chooser.Enabled, "the monitor list");
                    chooser.SelectedIndex = 1;
                    // Setting SelectedIndex does not raise SelectionChangeCommitted, so the event
                    // is invoked by reflection as if the operator had chosen.
                    typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(chooser, new object[] { EventArgs.Empty });
                    // Polls up to 50 times at 100 ms, about 5 s, for the service to hold monitor
                    // 1. Equals(1, …) matches only a boxed int with value 1.
                    for (int tries = 0; tries < 50 && !Equals(1, (await service.Call("GET", "v1/receiver", null, receiver[1]))["monitorIndex"]); tries++) await Task.Delay(100);
                    // If polling ran out, this assertion reports the actual value.
                    Assert.Equal(1, (await service.Call("GET", "v1/receiver", null, receiver[1]))["monitorIndex"]);
                });
        }

        [Fact]
        public void ClosingTheMainWindowSignsOutAndReleasesTheSession()
        {
            using (var service = new Service())
                Gui.Run(async () => {
                    var form = await Gui.Window(service);
                    await Sessions.Accepted(form, service, await service.Receiver());
                    // A second login of the same account gives a token that still works after the
                    // window signs out.
                    string other = (await service.Login(Service.Ana, Service.AnaKey))[0];
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    form.Close();
                    await Gui.Until(() => form.IsDisposed, "the close");
                    // Closing, including sign-out and session release, must finish within 3.5 s.
                    Assert.True(watch.ElapsedMilliseconds < 3500);
                    // Only the second login remains, and no remote session is left open.
                    Assert.Single(Wire.Rows(await service.Call("GET", "v1/device-logins", null, other), "deviceLogins"));
                    Assert.Empty(Wire.Rows(await service.Call("GET", "v1/remote-sessions", null, other), "remoteSessions"));
                });
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalnelixBusiness;

namespace BridaRel
{
    /// <summary>
    /// The operator's view of one request: waits for the receiver's answer, then shows its screen,
    /// sends the chosen monitor and, when allowed, clicks. Closing it ends the request or session.
    /// </summary>
    internal sealed class DesktopWindow : Form
    {
        private readonly Wire api;
        private readonly string token, requestId;
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly TaskCompletionSource<bool> released = new TaskCompletionSource<bool>();
        private readonly Label status = Ui.Muted("Esperando a que el otro equipo acepte la solicitud…");
        private readonly ComboBox monitor = new ComboBox { Name = "ViewerMonitor", AccessibleName = "Monitor", DropDownStyle = ComboBoxStyle.DropDownList, Width = 210, Enabled = false };
        private readonly Button exchangeButton = Ui.Button("Intercambio");
        private readonly PictureBox screen = new PictureBox { Name = "RemoteScreen", Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Ui.Ink };
        private SessionExchange exchange;
        private string shownJpeg;
        private bool controlAllowed;
        public bool Ended { get; private set; }
        public string SessionId { get; private set; }
        public string ReceiverId { get; private set; }
        public string StableReceiverId { get; private set; }
        public string RecipientLabel { get; private set; }
        /// <summary>Stable id and receiver code, raised once when the receiver accepts.</summary>
        public event Action<string, string> SessionAccepted;
        public Task Released { get { return released.Task; } }

        public DesktopWindow(string server, string deviceToken, string requestId, string receiverId, string stableId)
        {
            api = new Wire(server); token = deviceToken; this.requestId = requestId;
            ReceiverId = receiverId; StableReceiverId = stableId;
            Name = "DesktopWindow"; Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Ui.Canvas; ClientSize = new Size(960, 620); MinimumSize = new Size(480, 360);
            SetRecipientLabel(receiverId);
            TableLayoutPanel bar = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, RowCount = 1, Padding = new Padding(12, 8, 12, 8) };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            status.Name = "ViewerStatus"; status.Anchor = AnchorStyles.Left; status.Margin = Padding.Empty;
            exchangeButton.Name = "ViewerExchange"; exchangeButton.Enabled = false; exchangeButton.Margin = Padding.Empty;
            monitor.Anchor = AnchorStyles.Right; monitor.Margin = new Padding(8, 0, 8, 0);
            bar.Controls.Add(status, 0, 0); bar.Controls.Add(monitor, 1, 0); bar.Controls.Add(exchangeButton, 2, 0);
            Controls.Add(screen); Controls.Add(bar);
            monitor.SelectionChangeCommitted += async delegate { await Send("monitor", new { monitorIndex = monitor.SelectedIndex }); };
            screen.MouseClick += async (sender, e) => await SendClick(e);
            exchangeButton.Click += delegate { if (exchange != null) exchange.Open(this); };
            Shown += async delegate { await Poll(); };
        }

        public void SetRecipientLabel(string label)
        {
            RecipientLabel = label; Text = "Galnelix · " + label;
            if (exchange != null) exchange.SetRecipient(label);
        }

        private async Task Poll()
        {
            CancellationToken stop = lifetime.Token;
            while (!stop.IsCancellationRequested && !Ended)
            {
                bool active = false;
                try
                {
                    Dictionary<string, object> state = await api.Call("GET", "v1/requests/" + requestId, null, token, null, stop);
                    if (stop.IsCancellationRequested) return;
                    string value = Wire.Str(state, "state");
                    active = value == "active";
                    if (active) ShowState(state);
                    else if (value == "denied" || value == "ended") End(value == "denied" ? "El receptor rechazó la solicitud." : "La sesión terminó.");
                }
                catch (Exception ex)
                {
                    if (stop.IsCancellationRequested) return;
                    status.Text = OperatorPage.Describe(ex);
                    // A definite answer of the service that the request is gone or not ours ends
                    // the viewer; anything else is retried on the next poll.
                    ApiException answer = ex as ApiException;
                    if (answer != null && (answer.StatusCode == 401 || answer.StatusCode == 403 || answer.StatusCode == 404 || answer.StatusCode == 410)) End(status.Text);
                }
                try { await Task.Delay(active ? 300 : 600, stop); } catch (OperationCanceledException) { return; }
            }
        }

        private void ShowState(Dictionary<string, object> state)
        {
            if (SessionId == null)
            {
                SessionId = OperatorPage.SafeId(Wire.Str(state, "sessionId"));
                StableReceiverId = OperatorPage.SafeId(Wire.Str(state, "stableId"));
                controlAllowed = Wire.Flag(state, "controlAllowed");
                status.Text = controlAllowed ? "Conectado. Puedes hacer clic en la pantalla remota." : "Conectado en modo de solo vista.";
                exchange = new SessionExchange(api, SessionId, token, false, RecipientLabel,
                    pending => exchangeButton.Text = pending ? "Intercambio (1)" : "Intercambio", lifetime.Token);
                exchangeButton.Enabled = true;
                if (SessionAccepted != null) SessionAccepted(StableReceiverId, ReceiverId);
            }
            object raw;
            Dictionary<string, object> frame = state.TryGetValue("frame", out raw) ? raw as Dictionary<string, object> : null;
            string jpeg = Wire.Str(frame, "jpeg");
            if (jpeg == null || jpeg == shownJpeg) return;
            Image old = screen.Image; screen.Image = DecodeJpeg(jpeg); shownJpeg = jpeg;
            if (old != null) old.Dispose();
            string[] monitors = frame.TryGetValue("monitors", out raw) && raw is object[] ? ((object[])raw).OfType<string>().ToArray() : new string[0];
            if (!monitors.SequenceEqual(monitor.Items.Cast<string>())) { monitor.Items.Clear(); monitor.Items.AddRange(monitors); }
            if (frame.TryGetValue("monitorIndex", out raw) && raw is int && (int)raw < monitor.Items.Count && !monitor.DroppedDown) monitor.SelectedIndex = (int)raw;
            monitor.Enabled = monitor.Items.Count > 1;
        }

        private void End(string reason)
        {
            Ended = true; status.Text = reason;
            monitor.Enabled = exchangeButton.Enabled = false;
            if (exchange != null) { exchange.Dispose(); exchange = null; }
        }

        private async Task SendClick(MouseEventArgs e)
        {
            if (SessionId == null || Ended || screen.Image == null || (e.Button != MouseButtons.Left && e.Button != MouseButtons.Right)) return;
            if (!controlAllowed) { status.Text = "El receptor autorizó solo la vista. Los clics no se envían."; return; }
            // The picture is scaled to fit and centred, so the bands around it are left out and the
            // point becomes a fraction of the frame.
            Size image = screen.Image.Size, box = screen.ClientSize;
            float scale = Math.Min((float)box.Width / image.Width, (float)box.Height / image.Height);
            float left = (box.Width - image.Width * scale) / 2, top = (box.Height - image.Height * scale) / 2;
            double x = (e.X - left) / (image.Width * scale), y = (e.Y - top) / (image.Height * scale);
            if (x < 0 || x > 1 || y < 0 || y > 1) return;
            await Send("input", new { kind = "click", button = e.Button == MouseButtons.Right ? "right" : "left", x = x, y = y, monitorIndex = Math.Max(0, monitor.SelectedIndex) });
        }

        private async Task Send(string action, object body)
        {
            try { await api.Call("POST", "v1/requests/" + requestId + "/" + action, body, token, null, lifetime.Token); }
            catch (Exception ex) { if (!lifetime.IsCancellationRequested) status.Text = OperatorPage.Describe(ex); }
        }

        protected override async void OnFormClosed(FormClosedEventArgs e)
        {
            Ended = true; lifetime.Cancel();
            if (exchange != null) { exchange.Dispose(); exchange = null; }
            base.OnFormClosed(e);
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(1800))
                    await api.Call("DELETE", "v1/requests/" + requestId, null, token, null, timeout.Token);
            }
            catch { }
            finally
            {
                api.Dispose();
                if (screen.Image != null) screen.Image.Dispose();
                released.TrySetResult(true);
            }
        }

        internal static Bitmap DecodeJpeg(string base64)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(base64), false))
                using (Image image = Image.FromStream(stream))
                {
                    if (!image.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Jpeg)) throw new InvalidDataException("La imagen recibida no es un JPEG.");
                    return new Bitmap(image);
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException)
            {
                throw new InvalidDataException("La imagen recibida no es válida.");
            }
        }
    }
}

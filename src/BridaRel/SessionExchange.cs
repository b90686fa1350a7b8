/*
 * Runs a one-slot exchange of text, PNG images and single files between the two sides of a
 * session. It polls an HTTP route every two seconds and shows the pending offer in a review
 * window. SessionExchange owns the timer, the lifetime token and the pending offer, and the nested
 * ExchangeWindow sends, downloads and finishes offers through Send, Content and Finish. SetPending
 * and Finish both bump a generation counter, so a poll reply that was requested before a local
 * change is dropped instead of overwriting it. Dispose cancels the lifetime token, which also
 * cancels the window's linked token and every call still in flight.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalnelixBusiness;

namespace BridaRel {
/// <summary>
/// Holds the exchange state for one session side; all mutation happens on the UI thread because the
/// WinForms timer raises Tick there, so the fields need no locking.
/// </summary>
internal sealed class SessionExchange : IDisposable {
    private readonly Wire api;
    private readonly string token;
    private readonly string route;
    /// <summary>
    /// Mutable so SetRecipient can rename the peer while the exchange, and possibly its window, is
    /// live.
    /// </summary>
    private string recipient;
    private readonly Action<bool> notify;
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// A WinForms timer, so Poll and the window updates it triggers run on the UI thread.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 2000 };
    /// <summary>
    /// Newest offer listed by the server and not yet handled locally; null when the slot is empty.
    /// </summary>
    private ExchangeOffer pending;
    /// <summary>
    /// Id of an offer already applied here whose server deletion may not have succeeded; Poll
    /// deletes it again instead of offering it a second time.
    /// </summary>
    private string completed;
    private ExchangeWindow window;
    /// <summary>
    /// Set while a poll is awaiting, so a tick that arrives before a slow request returns is
    /// skipped rather than overlapping it.
    /// </summary>
    private bool polling;
    private bool disposed;
    /// <summary>
    /// Incremented by SetPending and Finish; Poll captures it before its request and discards the
    /// reply if it changed meanwhile.
    /// </summary>
    private int generation;
    internal bool Reviewing { get { return window != null; } }
    internal void SetRecipient(string name) {
        recipient = name;
        if (window != null) window.SetRecipient(name);
    }

    /// <summary>
    /// Starts polling immediately; the caller's stop token ends the exchange together with Dispose.
    /// </summary>
    internal SessionExchange(Wire api, string session, string token, bool receiver,
        string recipient, Action<bool> notify, CancellationToken stop) {
        this.api = api;
        this.token = token;
        this.notify = notify;
        this.recipient = recipient;
        // Each side talks to its own suffix of the same session path, "/receiver" or "/operator",
        // chosen by the receiver flag.
        route = "v1/exchanges/" + OperatorPage.SafeId(session) + (receiver ? "/receiver" : "/operator");
        // Linked, so cancelling either the caller's token or this source (in Dispose) stops
        // polling and in-flight calls.
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(stop);
        timer.Tick += async (s, e) => await Poll();
        timer.Start();
    }

    /// <summary>
    /// Does nothing once disposed or cancelled, and brings an already open window to the front
    /// instead of opening a second one.
    /// </summary>
    internal void Open(Form owner, IExchangeLocal local = null) {
        if (disposed || lifetime.IsCancellationRequested) return;
        if (window != null) { window.Activate(); return; }
        ExchangeWindow opened = new ExchangeWindow(this, local ?? new WindowsExchangeLocal());
        window = opened;
        // Clears the field only if it still refers to this window, so a stale close event cannot
        // detach a different window.
        opened.FormClosed += delegate { if (window == opened) window = null; };
        opened.Show(owner);
        // Shows the current offer right away rather than waiting for the next poll to call
        // Display.
        opened.Display(pending);
    }

    /// <summary>
    /// The id is generated here and the server must echo it back; any other reply counts as a
    /// failed send.
    /// </summary>
    internal async Task Send(string kind, string name, byte[] bytes, CancellationToken stop) {
        ExchangeOffer local = new ExchangeOffer(Guid.NewGuid().ToString("D"), kind, name, bytes.Length);
        // Text offers containing a NUL character are refused before anything is uploaded.
        if (kind == "text" && ExchangeOffer.Utf8.GetString(bytes).Contains("\0")) {
            throw new InvalidDataException("El texto contiene un carácter nulo.");
        }
        Dictionary<string, object> result = await api.Call("POST", route, new {
            id = local.Id, kind, name,
            data = Convert.ToBase64String(bytes),
        }, token, null, stop);
        if (Wire.Str(result, "id") != local.Id) throw new InvalidDataException("El servidor no confirmó el envío.");
    }
    internal Task<Dictionary<string, object>> Content(ExchangeOffer offer, CancellationToken stop) {
        return api.Call("GET", route + "/" + offer.Id, null, token, null, stop);
    }
    private async Task Remove(string id, CancellationToken stop) {
        await api.Call("DELETE", route + "/" + id, null, token, null, stop);
    }

    /// <summary>
    /// When applied is true the content has already been saved or copied, so the deletion switches
    /// to the lifetime token and survives the window closing; completed records the id so that, if
    /// the DELETE fails, the next poll retries it instead of re-offering the same item.
    /// </summary>
    internal async Task Finish(ExchangeOffer offer, bool applied, CancellationToken stop) {
        if (disposed) return;
        if (applied) {
            completed = offer.Id;
            SetPending(null);
            stop = lifetime.Token;
        }
        await Remove(offer.Id, stop);
        if (disposed) return;
        // Declining reaches this line only after the server deletion succeeded; the id check
        // avoids clearing a newer offer that arrived meanwhile.
        if (pending != null && pending.Id == offer.Id) SetPending(null);
        if (completed == offer.Id) completed = null;
        // Invalidates any poll that started before the deletion and might still list the removed
        // offer.
        generation++;
    }

    /// <summary>
    /// Notifies the owner with whether an offer is now pending and refreshes the open window;
    /// ignored after Dispose.
    /// </summary>
    private void SetPending(ExchangeOffer offer) {
        if (disposed) return;
        pending = offer;
        generation++;
        notify(pending != null);
        if (window != null) window.Display(pending);
    }
    /// <summary>
    /// Fetches the offer list, keeps only the first row, and updates pending only when the offer id
    /// changed.
    /// </summary>
    private async Task Poll() {
        if (polling || disposed || lifetime.IsCancellationRequested) return;
        polling = true;
        int observed = generation;
        try {
            Dictionary<string, object> result = await api.Call("GET", route, null, token,
                null, lifetime.Token);
            // Drops the reply if SetPending or Finish ran while the request was out, since it may
            // predate that change.
            if (disposed || observed != generation) return;
            Dictionary<string, object> row = Wire.Rows(result, "offers").FirstOrDefault();
            ExchangeOffer offer = row == null ? null : ExchangeOffer.Parse(row);
            // Example: an accepted offer whose DELETE failed is still listed; rather than showing
            // it again, the delete is retried and pending stays as it is.
            if (offer != null && offer.Id == completed) {
                await Remove(offer.Id, lifetime.Token);
                return;
            }
            // Once the server lists something else or nothing, the retry marker is no longer
            // needed.
            completed = null;
            // Comparing ids keeps an unchanged offer from re-notifying the owner and redrawing the
            // window on every tick.
            if ((offer == null ? null : offer.Id) != (pending == null ? null : pending.Id)) {
                SetPending(offer);
            }
            // A successful poll clears any earlier error text.
            if (window != null) window.PollError(null);
        } catch (Exception ex) {
            // Errors while no window is open are swallowed; the next tick simply tries again.
            if (!disposed && !lifetime.IsCancellationRequested && window != null) {
                window.PollError(Explain(ex));
            }
        } finally { polling = false; }
    }

    /// <summary>
    /// Turns an exception into a Spanish message for the window; the ApiException checks run first,
    /// and anything unmatched falls through to OperatorPage.Describe.
    /// </summary>
    private static string Explain(Exception ex) {
        ApiException rejection = ex as ApiException;
        if (rejection != null && rejection.Code == "exchange_busy") {
            return "Tu envío anterior sigue pendiente. Espera a que lo reciban o caduque.";
        }
        if (rejection != null && (rejection.StatusCode == 404 || rejection.StatusCode == 410)) {
            return "El envío o la sesión ya terminó.";
        }
        if (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException) {
            return ex.Message;
        }
        if (ex is ExternalException) {
            return "Windows no pudo acceder al portapapeles. Inténtalo otra vez.";
        }
        if (ex is FormatException || ex is System.Text.DecoderFallbackException ||
            ex is System.Text.EncoderFallbackException) {
            return "El contenido recibido no tiene un formato válido.";
        }
        return OperatorPage.Describe(ex);
    }

    /// <summary>
    /// Sets disposed first so continuations still awaiting return early, cancels before closing the
    /// window so its linked token is already cancelled, and disposes the token source last.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        timer.Dispose();
        lifetime.Cancel();
        if (window != null) window.Close();
        lifetime.Dispose();
    }

    /// <summary>
    /// Rejects folders and files over ExchangeOffer.FileLimit before allocating the buffer, then
    /// reads until the buffer is full.
    /// </summary>
    internal static async Task<byte[]> ReadFile(string path, CancellationToken stop) {
        if (Directory.Exists(path)) {
            throw new InvalidDataException("Copia un archivo individual. Las carpetas no se pueden enviar.");
        }
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            8192, true)) {
            if (stream.Length > ExchangeOffer.FileLimit) throw new InvalidDataException("El archivo supera el límite de 1 MiB.");
            byte[] bytes = new byte[(int)stream.Length];
            int offset = 0;
            // ReadAsync may return fewer bytes than asked, so it loops; a zero read before the
            // buffer is full means the file shrank after its length was taken.
            while (offset < bytes.Length) {
                int read = await stream.ReadAsync(bytes, offset, bytes.Length - offset, stop)
                    .ConfigureAwait(false);
                if (read == 0) throw new IOException("El archivo cambió mientras se leía.");
                offset += read;
            }
            return bytes;
        }
    }
    /// <summary>
    /// Writes into a hidden temporary file in the target folder, then moves it into place;
    /// File.Move throws if the target already exists, so an existing file is never overwritten.
    /// </summary>
    internal static async Task SaveNew(string path, byte[] bytes, CancellationToken stop) {
        string name = ".galnelix-" + Guid.NewGuid().ToString("N") + ".tmp";
        string partial = Path.Combine(Path.GetDirectoryName(path), name);
        bool leftover = false;
        try {
            using (FileStream stream = new FileStream(partial, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 8192, true)) {
                // Set only after CreateNew succeeded, so a failed create never deletes a file that
                // belonged to someone else.
                leftover = true;
                await stream.WriteAsync(bytes, 0, bytes.Length, stop).ConfigureAwait(false);
            }
            // Cancellation after the write but before the move leaves no target file, and the
            // finally block removes the temporary one.
            stop.ThrowIfCancellationRequested();
            File.Move(partial, path);
            leftover = false;
        } finally { if (leftover) File.Delete(partial); }
    }

    // ------------------------------------------------- reviewed exchange window
    private sealed class ExchangeWindow : Form {
        /// <summary>
        /// Exchange that owns this window; reads its lifetime token and recipient.
        /// </summary>
        private readonly SessionExchange channel;
        private readonly IExchangeLocal local;
        /// <summary>
        /// Linked to the exchange lifetime and cancelled on FormClosed, so actions stop when either
        /// the window closes or the exchange is disposed.
        /// </summary>
        private readonly CancellationTokenSource closing;
        private readonly Button file = Ui.Button("Elegir archivo…");
        private readonly Button clipboard = Ui.Button("Enviar portapapeles");
        private readonly Button accept = Ui.Button("Aceptar");
        private readonly Button decline = Ui.Button("Rechazar");
        private readonly Label inbox = Ui.Label("Ningún envío pendiente.", false);
        private readonly Label status = Ui.Muted("");
        private readonly Label pollError = Ui.Muted("");
        private readonly Label peer = Ui.Muted("");
        private ExchangeOffer offer;
        /// <summary>
        /// True while one button action runs; Work refuses to start another.
        /// </summary>
        private bool busy;

        internal ExchangeWindow(SessionExchange channel, IExchangeLocal local) {
            this.channel = channel;
            this.local = local;
            closing = CancellationTokenSource.CreateLinkedTokenSource(channel.lifetime.Token);
            Name = "SessionExchange";
            SetRecipient(channel.recipient);
            Font = new System.Drawing.Font("Segoe UI", 10);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Ui.Canvas;
            ClientSize = new System.Drawing.Size(510, 360);
            MinimumSize = new System.Drawing.Size(410, 330);
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            FlowLayoutPanel page = new FlowLayoutPanel {
                Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(18),
                FlowDirection = FlowDirection.TopDown, WrapContents = false
            }; Controls.Add(page);
            page.Controls.Add(Ui.Title("Intercambio"));
            peer.Name = "ExchangePeer";
            page.Controls.Add(peer);
            page.Controls.Add(Ui.Label("Enviar", true));
            Label limits = Ui.Muted("Texto de hasta 32 KiB. Una imagen PNG o un archivo de hasta 1 MiB por envío.");
            page.Controls.Add(limits);
            FlowLayoutPanel send = Ui.Row(); send.Controls.Add(file); send.Controls.Add(clipboard);
            page.Controls.Add(send);
            page.Controls.Add(Ui.Label("Recibido", true));
            page.Controls.Add(inbox);
            FlowLayoutPanel receive = Ui.Row(); receive.Controls.Add(accept); receive.Controls.Add(decline);
            page.Controls.Add(receive);
            page.Controls.Add(status);
            page.Controls.Add(pollError);
            file.Name = "ExchangeSendFile"; clipboard.Name = "ExchangeSendText";
            accept.Name = "ExchangeAccept"; decline.Name = "ExchangeDecline";
            inbox.Name = "ExchangeInbox"; status.Name = "ExchangeStatus"; Ui.Primary(accept);
            // Caps wrapping width to the visible column, with 160 as the floor; for example a
            // 510-pixel page with 36 pixels of padding and a 17-pixel scroll bar wraps at 457.
            page.ClientSizeChanged += delegate {
                int width = Math.Max(160, page.ClientSize.Width - page.Padding.Horizontal -
                    SystemInformation.VerticalScrollBarWidth);
                send.MaximumSize = receive.MaximumSize = inbox.MaximumSize = status.MaximumSize =
                    pollError.MaximumSize = peer.MaximumSize = limits.MaximumSize =
                        new System.Drawing.Size(width, 0);
            };
            file.Click += async delegate { await Work(SendFile); };
            clipboard.Click += async delegate { await Work(SendClipboard); };
            accept.Click += async delegate { await Work(Receive); };
            decline.Click += async delegate { await Work(Decline); };
            // Cancels running actions when the window closes; Work's finally then skips touching
            // the disposed controls.
            FormClosed += delegate { closing.Cancel(); closing.Dispose(); };
        }

        internal void SetRecipient(string name) {
            Text = "Galnelix · Intercambio con " + name;
            peer.Text = "Conectado con " + name;
        }
        /// <summary>
        /// Anything that is neither "file" nor "image" is shown and handled as text.
        /// </summary>
        internal void Display(ExchangeOffer next) {
            offer = next;
            string label = next == null ? "" : next.Kind == "file" ? next.Name :
                next.Kind == "image" ? "Imagen PNG" : "Texto del portapapeles";
            inbox.Text = next == null ? "Ningún envío pendiente."
                : label + " · " + next.Size.ToString("N0") + " bytes";
            accept.Text = next == null ? "Aceptar" : next.Kind == "file" ? "Guardar como…"
                : next.Kind == "image" ? "Copiar imagen" : "Copiar texto";
            // Accept and Decline are usable only when an offer exists and no action is running.
            accept.Enabled = decline.Enabled = !busy && next != null;
        }
        internal void PollError(string message) { pollError.Text = message ?? ""; }

        /// <summary>
        /// Runs one action at a time: it disables the send buttons and calls Display so Accept and
        /// Decline also reflect busy, then shows any error unless the window is closing.
        /// </summary>
        private async Task Work(Func<CancellationToken, Task> action) {
            if (busy || closing.IsCancellationRequested) return;
            busy = true; file.Enabled = clipboard.Enabled = false; Display(offer);
            CancellationToken stop = closing.Token;
            try {
                status.Text = string.Empty;
                await action(stop);
            } catch (Exception ex) {
                if (!stop.IsCancellationRequested) status.Text = Explain(ex);
            } finally {
                // Controls are re-enabled only if the window still exists and was not closed
                // during the action.
                if (!IsDisposed && !stop.IsCancellationRequested) {
                    busy = false; file.Enabled = clipboard.Enabled = true; Display(offer);
                }
            }
        }

        private async Task SendFile(CancellationToken stop) {
            using (OpenFileDialog dialog = new OpenFileDialog()) {
                dialog.Title = "Elegir archivo para enviar"; dialog.RestoreDirectory = true;
                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    await SendPath(dialog.FileName, stop);
                }
            }
        }

        /// <summary>
        /// Reads on the thread pool, then returns to the UI thread (ConfigureAwait(true)) before
        /// sending and updating the label.
        /// </summary>
        private async Task SendPath(string source, CancellationToken stop) {
            stop.ThrowIfCancellationRequested();
            byte[] bytes = await Task.Run(() => ReadFile(source, stop), stop).ConfigureAwait(true);
            stop.ThrowIfCancellationRequested();
            await channel.Send("file", Path.GetFileName(source), bytes, stop);
            if (!stop.IsCancellationRequested) {
                status.Text = "Archivo enviado. El otro equipo decidirá si lo guarda.";
            }
        }

        /// <summary>
        /// A file on the clipboard takes precedence; when text and an image are both present the
        /// user chooses, and otherwise the single available kind is sent.
        /// </summary>
        private async Task SendClipboard(CancellationToken stop) {
            uint version;
            // The version returned here is passed back to ReadClipboard along with the selected
            // kind.
            ClipboardKind available = local.Available(out version);
            ClipboardKind selected;
            if ((available & ClipboardKind.File) != 0) {
                selected = ClipboardKind.File;
            } else if (available == (ClipboardKind.Text | ClipboardKind.Image)) {
                selected = ChooseFormat();
            } else if (available == ClipboardKind.None) {
                throw new InvalidDataException("Copia texto, una imagen o un archivo para enviarlo.");
            } else { selected = available; }
            // Reached when the format chooser was cancelled; nothing is sent and no error shown.
            if (selected == ClipboardKind.None) return;
            stop.ThrowIfCancellationRequested();
            using (ClipboardItem item = local.ReadClipboard(selected, version)) {
                if (item.Files != null) {
                    if (item.Files.Length != 1) {
                        throw new InvalidDataException("Copia un solo archivo por envío.");
                    }
                    await SendPath(item.Files[0], stop);
                    return;
                }
                // A raw Image is encoded to PNG, while PNG bytes go through Decode, which supplies
                // the bytes to send through its out parameter; both run off the UI thread.
                if (item.Png != null || item.Image != null) {
                    byte[] png = await Task.Run(() => {
                        if (item.Image != null) return ClipboardPng.Encode(item.Image);
                        byte[] safe;
                        using (ClipboardPng.Decode(item.Png, out safe)) return safe;
                    }, stop).ConfigureAwait(true);
                    stop.ThrowIfCancellationRequested();
                    await channel.Send("image", "", png, stop);
                    if (!stop.IsCancellationRequested) {
                        status.Text = "Imagen enviada. El otro equipo decidirá si la copia.";
                    }
                    return;
                }
                string text = item.Text;
                if (string.IsNullOrEmpty(text)) {
                    throw new InvalidDataException("Copia texto, una imagen o un archivo para enviarlo.");
                }
                // Checks the character count first, then the UTF-8 size: 20,000 "é" characters are
                // 40,000 bytes, so a limit above 20,000 passes the first test but can fail the
                // second.
                if (text.Length > ExchangeOffer.TextLimit || ExchangeOffer.Utf8.GetByteCount(text) > ExchangeOffer.TextLimit) {
                    throw new InvalidDataException("El texto supera los 32 KiB permitidos.");
                }
                await channel.Send("text", "", ExchangeOffer.Utf8.GetBytes(text), stop);
                if (!stop.IsCancellationRequested) {
                    status.Text = "Texto enviado. El otro equipo decidirá si lo copia.";
                }
            }
        }

        /// <summary>
        /// Yes maps to text and No to image; Cancel or closing the dialog returns None.
        /// </summary>
        private ClipboardKind ChooseFormat() {
            using (Form dialog = new Form {
                Name = "ClipboardFormat", Text = "Galnelix · Elegir formato",
                Font = Font, AutoScaleMode = AutoScaleMode.Dpi, BackColor = Ui.Canvas,
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false, MaximizeBox = false, MinimizeBox = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink
            }) {
                FlowLayoutPanel page = Ui.Stack(); page.Padding = new Padding(18); dialog.Controls.Add(page);
                page.Controls.Add(Ui.Label("¿Qué quieres enviar?", true));
                page.Controls.Add(Ui.Muted("El portapapeles contiene texto y una imagen."));
                FlowLayoutPanel row = Ui.Row(); page.Controls.Add(row);
                Button text = Ui.Button("Enviar texto"); text.Name = "ChooseClipboardText"; text.DialogResult = DialogResult.Yes;
                Button image = Ui.Button("Enviar imagen"); image.Name = "ChooseClipboardImage"; image.DialogResult = DialogResult.No;
                Button cancel = Ui.Button("Cancelar"); cancel.DialogResult = DialogResult.Cancel;
                dialog.CancelButton = cancel;
                row.Controls.Add(text); row.Controls.Add(image); row.Controls.Add(cancel);
                switch (dialog.ShowDialog(this)) {
                    case DialogResult.Yes: return ClipboardKind.Text;
                    case DialogResult.No: return ClipboardKind.Image;
                    default: return ClipboardKind.None;
                }
            }
        }

        /// <summary>
        /// Works on a snapshot of the offer, since a poll may replace the field during the awaits
        /// below.
        /// </summary>
        private async Task Receive(CancellationToken stop) {
            ExchangeOffer current = offer;
            if (current == null) return;
            string saveAs = null;
            if (current.Kind == "file") {
                // For files the save path is chosen and checked before downloading, so a name
                // clash fails without fetching the content; SaveNew also refuses to overwrite.
                saveAs = local.ChooseSavePath(this, current.Name);
                if (saveAs == null) return;
                if (await Task.Run(() => File.Exists(saveAs), stop).ConfigureAwait(true)) {
                    throw new IOException("Ya existe un archivo con ese nombre. Elige uno nuevo.");
                }
            }
            stop.ThrowIfCancellationRequested();
            Dictionary<string, object> detail = await channel.Content(current, stop).ConfigureAwait(true);
            // Content is decoded before any local effect, so a malformed payload leaves nothing
            // saved or copied.
            byte[] bytes = current.ReadContent(detail);
            stop.ThrowIfCancellationRequested();
            if (current.Kind == "file") await Task.Run(() => SaveNew(saveAs, bytes, stop), stop).ConfigureAwait(true);
            else if (current.Kind == "image") {
                byte[] safePng = null;
                using (Bitmap image = await Task.Run(() => ClipboardPng.Decode(bytes, out safePng), stop)
                    .ConfigureAwait(true)) {
                    stop.ThrowIfCancellationRequested();
                    local.CopyImage(image, safePng);
                }
            }
            else local.CopyText(ExchangeOffer.Utf8.GetString(bytes));
            string message = current.Kind == "file" ? "Archivo guardado." :
                current.Kind == "image" ? "Imagen copiada al portapapeles." : "Texto copiado al portapapeles.";
            // The content is already applied here, so a failed Finish is reported as done but
            // unconfirmed; the completed id makes later polls retry the deletion.
            try {
                await channel.Finish(current, true, stop);
                if (!stop.IsCancellationRequested) status.Text = message;
            } catch {
                if (!stop.IsCancellationRequested) status.Text = message + " Pendiente de confirmar al servidor.";
            }
        }

        /// <summary>
        /// Declining deletes the offer with the window's token; pending is cleared only after the
        /// server deletion succeeds, and a failure shows up through Work's error message.
        /// </summary>
        private async Task Decline(CancellationToken stop) {
            ExchangeOffer current = offer;
            if (current == null) return;
            await channel.Finish(current, false, stop);
            if (!stop.IsCancellationRequested) {
                status.Text = "Envío rechazado.";
            }
        }
    }
}
}

/*
 * Hosts the operator side of remote assistance: a receiver-ID box for requesting access to another
 * PC, and a separate modeless account dialog for signing in to the server returned by the endpoint
 * callback. Sign-in creates a device login and lists the account's memberships, then a 30-second
 * timer sends heartbeats to keep that login alive. Each accepted request opens a DesktopWindow
 * viewer, with at most three live viewers at once. The fields api, deviceToken, loginId and server
 * are set together on a successful sign-in and cleared together on sign-out, and the changing flag
 * keeps sign-in, sign-out and requests from overlapping. StopAsync must run before disposal for an
 * orderly shutdown that waits for viewers to release.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using GalnelixBusiness;

namespace BridaRel {
    public sealed class OperatorPage : UserControl {
        /// <summary>
        /// Read once at the start of each sign-in, so a changed server address only takes effect on
        /// the next sign-in.
        /// </summary>
        readonly Func<string> endpoint;
        Wire api;
        AccountUsageDialog accountUsage;
        /// <summary>
        /// The retry fields record the server, email and device name that loginKey was generated
        /// for. A retry with the same three values reuses the key, and any change produces a new
        /// one.
        /// </summary>
        string server, loginId, deviceToken, retryServer, retryEmail, retryName, loginKey;
        RecentDevice selectedDevice;
        /// <summary>
        /// changing is true while a sign-in, sign-out or request runs; it rejects overlapping
        /// actions and disables controls through SetButtons. renewing stops heartbeats from
        /// overlapping when one call outlasts the timer interval.
        /// </summary>
        bool changing, renewing;
        /// <summary>
        /// Caches the StopCore task so that repeated StopAsync calls all await the same shutdown.
        /// </summary>
        Task shutdown;

        readonly TextBox email = Ui.Box(false), credential = Ui.Box(true), device = Ui.Box(false), receiver = Ui.Box(false);
        readonly ComboBox organizations = new ComboBox();
        readonly Button login = Ui.Button("Iniciar sesión");
        readonly Button logout = Ui.Button("Cerrar sesión");
        readonly Button request = Ui.Button("Solicitar acceso");
        readonly Button usage = Ui.Button("Equipos y sesiones");
        readonly Label feedback = Ui.Muted(""), accountFeedback = Ui.Muted("");
        readonly Label accountIdentity = Ui.Label("", false);
        readonly Panel loginCard = Ui.Card(), accountCard = Ui.Card();
        readonly Form accountDialog = new Form();
        readonly RecentDevicesPanel recent = new RecentDevicesPanel();
        readonly List<DesktopWindow> windows = new List<DesktopWindow>();
        /// <summary>
        /// Holds the Released tasks of closed viewers so that StopCore can wait until every viewer
        /// has finished releasing.
        /// </summary>
        readonly List<Task> releases = new List<Task>();
        /// <summary>
        /// 30000 ms, so one heartbeat every 30 s. The timer starts after a successful sign-in and
        /// stops on sign-out or shutdown.
        /// </summary>
        readonly System.Windows.Forms.Timer lease = new System.Windows.Forms.Timer { Interval = 30000 };
        /// <summary>
        /// Cancelled on stop or dispose. Its token aborts in-flight server calls, and cancellation
        /// also lets the account dialog really close instead of hiding.
        /// </summary>
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Starts as a completed task and is replaced by each sign-in, sign-out or request started
        /// from the UI, so that shutdown can await whatever is still running.
        /// </summary>
        Task accountAction = Task.FromResult(false);
        public event EventHandler AccountChanged;
        internal event Action RecentDeviceChosen;
        /// <summary>
        /// Signed-in state depends only on deviceToken, which SignIn sets last and SignOut clears
        /// first.
        /// </summary>
        public bool IsSignedIn { get { return deviceToken != null; } }
        internal string AccountEmail { get { return IsSignedIn ? email.Text.Trim() : ""; } }
        internal RecentDevicesPanel RecentPanel { get { return recent; } }

        public OperatorPage(Func<string> endpoint) {
            this.endpoint = endpoint;
            Dock = DockStyle.Fill; BackColor = Ui.Canvas; AutoScroll = true; Padding = Padding.Empty;
            email.Name = "OperatorEmail";
            credential.Name = "OperatorCredential";
            device.Name = "OperatorDeviceName";
            receiver.Name = "OperatorReceiverId";
            organizations.Name = "OperatorCompany";
            request.Name = "RequestAccess";
            Ui.Primary(request);
            login.Name = "SignIn";
            Ui.Primary(login);
            logout.Name = "SignOut";
            usage.Name = "ShowAccountUsage";
            feedback.Name = "OperatorStatus";
            var column = Column();
            var supportCard = Ui.Card();
            var support = CardBody(supportCard, "ID del equipo");
            receiver.AccessibleName = "ID del equipo";
            // Sent from HandleCreated because the message needs the native edit handle, which does
            // not exist until the control is created.
            receiver.HandleCreated += delegate { SendMessage(receiver.Handle, 0x1501, new IntPtr(1), "XXXX-XXXX-XXXX"); };
            receiver.Font = new Font("Consolas", 16F); receiver.Anchor = AnchorStyles.Left | AnchorStyles.Right; receiver.Margin = new Padding(0, 0, 0, 9);
            // Any edit drops the chosen favourite, so Request falls back to parsing the typed
            // text.
            receiver.TextChanged += delegate { selectedDevice = null; };
            AddRow(support, receiver);
            request.Margin = Padding.Empty; AddRow(support, request);
            AddRow(column, supportCard);
            feedback.AccessibleName = "Estado de la solicitud";
            feedback.Margin = new Padding(2, 0, 2, 12); feedback.Visible = false;
            feedback.TextChanged += delegate { feedback.Visible = feedback.Text.Length > 0; };
            AddRow(column, feedback);
            // selectedDevice is assigned after Text because setting Text raises TextChanged, which
            // would otherwise null it again.
            recent.UseDevice += delegate(RecentDevice item) { receiver.Text = item.Caption; selectedDevice = item; if (RecentDeviceChosen != null) RecentDeviceChosen(); receiver.Focus(); };
            recent.DeviceNamesChanged += RefreshDeviceNames;
            Controls.Add(column);

            accountDialog.Name = "OperatorAccount";
            accountDialog.Text = "Galnelix · Cuenta de empresa";
            accountDialog.StartPosition = FormStartPosition.CenterParent;
            accountDialog.ShowInTaskbar = false;
            accountDialog.MinimizeBox = false;
            accountDialog.MaximizeBox = false;
            accountDialog.BackColor = Ui.Canvas;
            accountDialog.Font = new Font("Segoe UI", 10F);
            accountDialog.AutoScaleDimensions = new SizeF(96F, 96F);
            accountDialog.AutoScaleMode = AutoScaleMode.Dpi;
            accountDialog.ClientSize = new Size(442, 405);
            accountDialog.MinimumSize = new Size(345, 360);
            accountDialog.AutoScroll = true;
            accountDialog.Padding = new Padding(16);
            var dialog = Column();
            var loginSection = CardBody(loginCard, "Acceso de empresa");
            AddField(loginSection, "Correo autorizado", email);
            AddField(loginSection, "Credencial de la cuenta piloto", credential);
            device.Text = Environment.MachineName;
            AddField(loginSection, "Nombre de este PC", device);
            login.Margin = new Padding(0, 4, 0, 0);
            AddRow(loginSection, login);
            AddRow(dialog, loginCard);
            organizations.DropDownStyle = ComboBoxStyle.DropDownList;
            organizations.Font = email.Font;
            var accountSection = CardBody(accountCard, "Cuenta conectada");
            accountIdentity.Margin = new Padding(0, 0, 0, 7);
            AddRow(accountSection, accountIdentity);
            AddField(accountSection, "Empresa", organizations);
            var accountActions = Ui.Row(); accountActions.Dock = DockStyle.Fill; accountActions.Controls.Add(usage); accountActions.Controls.Add(logout);
            AddRow(accountSection, accountActions);
            AddRow(dialog, accountCard);
            accountFeedback.Name = "AccountStatus"; accountFeedback.AccessibleName = "Estado de la cuenta"; accountFeedback.Margin = new Padding(2, 0, 2, 6);
            AddRow(dialog, accountFeedback);
            accountDialog.Controls.Add(dialog);
            // A user close only hides the dialog and wipes the credential. Once lifetime is
            // cancelled, or for any other close reason, the form closes for real.
            accountDialog.FormClosing += delegate(object sender, FormClosingEventArgs args) {
                if (args.CloseReason != CloseReason.UserClosing || lifetime.IsCancellationRequested) return;
                args.Cancel = true; credential.Clear(); accountDialog.Hide();
            };
            credential.KeyDown += SignInOnEnter;
            device.KeyDown += SignInOnEnter;
            receiver.KeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.KeyCode != Keys.Return || !request.Enabled) return;
                e.SuppressKeyPress = true; request.PerformClick();
            };
            // The task is stored in accountAction before it is awaited, so StopCore can wait for
            // an in-flight sign-in.
            login.Click += async delegate { await (accountAction = SignIn()); };
            logout.Click += async delegate { await (accountAction = SignOut()); };
            // Reuses an open usage dialog instead of opening a second one. SessionCaption is
            // passed so that names in that dialog match the open viewers.
            usage.Click += delegate {
                if (api == null || changing) return;
                if (accountUsage != null) { accountUsage.Activate(); return; }
                accountUsage = new AccountUsageDialog(api, deviceToken, loginId, SessionCaption);
                accountUsage.FormClosed += delegate { accountUsage = null; };
                accountUsage.Show(accountDialog);
            };
            request.Click += async delegate { await (accountAction = Request()); };
            lease.Tick += async delegate { await Renew(); };
            SetButtons();
        }

        /// <summary>
        /// Does nothing after shutdown or disposal. Otherwise it shows the dialog modelessly, owned
        /// by the host form, and focuses the email box when it is empty or the credential box when
        /// it is not.
        /// </summary>
        public void OpenAccount() {
            if (IsDisposed || accountDialog.IsDisposed || lifetime.IsCancellationRequested) return;
            if (accountDialog.Visible) { accountDialog.Activate(); return; }
            var owner = FindForm();
            if (owner != null) accountDialog.Icon = owner.Icon;
            accountDialog.Show(owner);
            if (!IsSignedIn) (email.TextLength == 0 ? email : credential).Focus();
        }

        internal void FocusReceiverId() { if (receiver.CanFocus) receiver.Focus(); }

        /// <summary>
        /// Falls back to the raw receiver code when no recent entry matches either the stable or
        /// the temporary id.
        /// </summary>
        string DeviceCaption(string stableId, string receiverCode) {
            var device = recent.FindDevice(stableId, receiverCode);
            return device == null ? receiverCode : device.Caption;
        }

        /// <summary>
        /// Prefers the label of a live viewer for the session, so that renamed favourites show the
        /// same name everywhere.
        /// </summary>
        string SessionCaption(string sessionId, string receiverCode) {
            var viewer = windows.FirstOrDefault(w => !w.Ended && w.SessionId == sessionId);
            return viewer == null ? DeviceCaption(null, receiverCode) : viewer.RecipientLabel;
        }

        /// <summary>
        /// Relabels live viewers and looks up the selected favourite again. If that favourite is
        /// gone, the box shows its temporary ID and the selection becomes null; refreshed is
        /// reassigned after the Text change because TextChanged clears it.
        /// </summary>
        void RefreshDeviceNames() {
            foreach (var viewer in windows) if (!viewer.Ended) viewer.SetRecipientLabel(DeviceCaption(viewer.StableReceiverId, viewer.ReceiverId));
            if (selectedDevice != null) {
                var refreshed = recent.FindDevice(selectedDevice.StableId, selectedDevice.TemporaryId);
                receiver.Text = refreshed == null ? selectedDevice.TemporaryId : refreshed.Caption;
                selectedDevice = refreshed;
            }
            if (accountUsage != null) accountUsage.RefreshNames();
        }

        static TableLayoutPanel Column() {
            var column = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 0, Margin = Padding.Empty, Padding = Padding.Empty, GrowStyle = TableLayoutPanelGrowStyle.AddRows };
            column.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            return column;
        }
        /// <summary>
        /// RowCount is incremented, and the new row index doubles as TabIndex, so tab order follows
        /// the order in which rows are added.
        /// </summary>
        static void AddRow(TableLayoutPanel column, Control item) {
            int row = column.RowCount++; column.RowStyles.Add(new RowStyle(SizeType.AutoSize)); item.TabIndex = row;
            if (item is Label) { item.Anchor = AnchorStyles.Left | AnchorStyles.Right; item.MaximumSize = new Size(0, 0); }
            column.Controls.Add(item, 0, row);
        }

        /// <summary>
        /// The card has AutoSize off, so its height follows the body's height plus the card's
        /// vertical padding whenever the body resizes.
        /// </summary>
        static TableLayoutPanel CardBody(Panel card, string title) {
            card.Margin = new Padding(0, 0, 0, 12); card.Dock = DockStyle.Top; card.AutoSize = false;
            var body = Column();
            body.SizeChanged += delegate { card.Height = body.Height + card.Padding.Vertical; };
            var header = Ui.Label(title, false); header.Font = new Font("Segoe UI", 12, FontStyle.Bold); header.Margin = new Padding(0, 0, 0, 9);
            AddRow(body, header);
            card.Controls.Add(body);
            return body;
        }

        /// <summary>
        /// The visible title also becomes the field's AccessibleName.
        /// </summary>
        static void AddField(TableLayoutPanel layout, string title, Control field) {
            var label = Ui.Label(title, false); label.Margin = new Padding(0, 0, 0, 3); AddRow(layout, label);
            field.AccessibleName = title; field.Anchor = AnchorStyles.Left | AnchorStyles.Right; field.Margin = new Padding(0, 0, 0, 10);
            AddRow(layout, field);
        }

        void SignInOnEnter(object sender, KeyEventArgs e) { if (e.KeyCode != Keys.Return || !login.Enabled) return; e.SuppressKeyPress = true; login.PerformClick(); }
        /// <summary>
        /// For example, when signed in and idle, the login fields are disabled, sign-out and usage
        /// are enabled, and the company list is enabled only if it has entries. While changing,
        /// everything except the panels' visibility is disabled.
        /// </summary>
        void SetButtons() {
            if (IsDisposed || lifetime.IsCancellationRequested) return;
            bool signedIn = deviceToken != null;
            loginCard.Visible = !signedIn; accountCard.Visible = signedIn;
            if (signedIn) accountIdentity.Text = email.Text.Trim() + "  ·  " + device.Text.Trim();
            login.Enabled = email.Enabled = credential.Enabled = device.Enabled = !signedIn && !changing;
            logout.Enabled = signedIn && !changing;
            usage.Enabled = signedIn && !changing;
            organizations.Enabled = signedIn && !changing && organizations.Items.Count > 0;
            receiver.Enabled = request.Enabled = !changing;
        }

        /// <summary>
        /// Accepts 1 to 128 letters, digits, underscores or hyphens; null is treated as "" and
        /// fails. Server ids pass through this before they are placed in URL paths or request
        /// bodies.
        /// </summary>
        internal static string SafeId(string id) {
            if (!Regex.IsMatch(id ?? "", @"\A[A-Za-z0-9_-]{1,128}\z")) throw new InvalidDataException("El servidor devolvió un identificador no válido.");
            return id;
        }

        sealed class Membership { internal string Id, Name; public override string ToString() { return Name; } }

        /// <summary>
        /// Validates input, then creates the login and lists memberships through a provisional
        /// Wire. It adopts that Wire as api only after every step has succeeded. If a later step
        /// fails after the login was created, the finally block deletes that login and disposes the
        /// provisional Wire.
        /// </summary>
        async Task SignIn() {
            if (changing || deviceToken != null) return;
            changing = true; SetButtons();
            Wire provisional = null;
            string newLogin = null, newToken = null;
            try {
                string mail = email.Text.Trim(), device = this.device.Text.Trim(), key = credential.Text.Trim();
                // Email must be at most 254 characters, contain no whitespace, have exactly one @
                // and a dot after it. The device name must be 1 to 80 characters with no control
                // characters. The key must be 16 to 2048 characters between 33 and 126.
                if (mail.Length > 254 || !Regex.IsMatch(mail, @"\A[^\s@]+@[^\s@]+\.[^\s@]+\z")) throw new ArgumentException("Escribe el correo autorizado de tu cuenta.");
                if (device.Length == 0 || device.Length > 80 || device.Any(char.IsControl)) throw new ArgumentException("Escribe un nombre de equipo de hasta 80 caracteres.");
                if (key.Length < 16 || key.Length > 2048 || key.Any(c => c <= ' ' || c >= 127)) throw new ArgumentException("Pega la credencial emitida para esta cuenta piloto.");
                string selectedServer = endpoint();
                provisional = new Wire(selectedServer);
                // A new loginKey is made only when none is pending or the server, email or name
                // differs from the last attempt.
                if (loginKey == null || selectedServer != retryServer || mail != retryEmail || device != retryName) { loginKey = Guid.NewGuid().ToString(); retryServer = selectedServer; retryEmail = mail; retryName = device; }
                accountFeedback.Text = "Validando el acceso de este PC…";
                var created = await provisional.Call("POST", "v1/device-logins", new { email = mail, deviceName = device, installationId = Wire.Installation() }, key, loginKey, lifetime.Token);
                newLogin = SafeId(Wire.Str(created, "loginId"));
                // Cleared as soon as a valid login id comes back, so the next sign-in starts with
                // a fresh key.
                loginKey = null;
                newToken = Wire.Str(created, "deviceToken");
                if (string.IsNullOrWhiteSpace(newToken)) throw new InvalidDataException("El servidor devolvió una credencial no válida.");
                credential.Clear();
                var listed = await provisional.Call("GET", "v1/memberships", null, newToken, null, lifetime.Token);
                // After the await, this stops results from being applied once shutdown has begun.
                lifetime.Token.ThrowIfCancellationRequested();
                organizations.Items.Clear();
                foreach (var membership in Wire.Rows(listed, "memberships")) {
                    string role = Wire.Str(membership, "role");
                    // Keeps only active memberships with an operator, admin or owner role. A
                    // single invalid id makes SafeId throw, which aborts the whole sign-in.
                    if (Wire.Str(membership, "status") == "active" && (role == "operator" || role == "admin" || role == "owner")) organizations.Items.Add(new Membership { Id = SafeId(Wire.Str(membership, "id")), Name = Wire.Str(membership, "organizationName") });
                }
                if (organizations.Items.Count > 0) organizations.SelectedIndex = 0;
                // provisional is nulled so the finally block neither deletes nor disposes the
                // login that is now live.
                server = selectedServer; this.loginId = newLogin; this.deviceToken = newToken; this.api = provisional; provisional = null;
                lease.Start();
                accountFeedback.Text = organizations.Items.Count > 0 ? "" : "La cuenta carece de una empresa activa que autorice asistencia.";
                feedback.Text = accountFeedback.Text;
                recent.SetAccount(server, mail);
                if (AccountChanged != null) AccountChanged(this, EventArgs.Empty);
                // With exactly one company the dialog closes itself; with several, the user is
                // asked to pick one.
                if (organizations.Items.Count == 1) accountDialog.Hide();
                else if (organizations.Items.Count > 1) accountFeedback.Text = "Elige la empresa que utilizarás para esta conexión.";
            } catch (Exception ex) { if (!IsDisposed) accountFeedback.Text = Describe(ex); }
            finally {
                if (provisional != null) {
                    if (newLogin != null && newToken != null) {
                        // Deletes the orphaned login without the lifetime token so that cleanup
                        // still runs during shutdown. Any failure is ignored.
                        try { await provisional.Call("DELETE", "v1/device-logins/" + newLogin, null, newToken); } catch { }
                    }
                    provisional.Dispose();
                }
                changing = false; SetButtons();
            }
        }

        /// <summary>
        /// Captures api so that a failure is acted on only if the same session is still active.
        /// Rejection codes 401, 403 or 404, or resource_expired, sign out unless another action is
        /// running. Other failures only show a message.
        /// </summary>
        async Task Renew() {
            if (renewing || changing || api == null) return;
            renewing = true;
            Wire active = api;
            Exception failure = null;
            try { await active.Call("POST", "v1/device-logins/" + loginId + "/heartbeat", new { }, deviceToken, null, lifetime.Token); }
            catch (Exception ex) { failure = ex; }
            if (failure != null && !IsDisposed && api == active) {
                var rejection = failure as ApiException;
                if (!changing && rejection != null && (rejection.StatusCode == 401 || rejection.StatusCode == 403 || rejection.StatusCode == 404 || rejection.Code == "resource_expired")) await SignOut();
                if (!IsDisposed) feedback.Text = Describe(failure);
            }
            renewing = false;
        }

        /// <summary>
        /// Normalises the target id. For example, typed "abcd1234ef56" becomes "ABCD1234EF56" and
        /// then "ABCD-1234-EF56". A chosen favourite uses its TemporaryId instead of the typed
        /// text.
        /// </summary>
        async Task Request() {
            if (changing) return;
            var selected = selectedDevice;
            string peer = selected == null ? receiver.Text.Trim().ToUpperInvariant() : selected.TemporaryId;
            if (Regex.IsMatch(peer, @"\A[0-9A-F]{12}\z")) peer = peer.Substring(0, 4) + "-" + peer.Substring(4, 4) + "-" + peer.Substring(8, 4);
            if (!Regex.IsMatch(peer, @"\A[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}\z")) { feedback.Text = "Introduce los 12 caracteres del ID que aparece en el otro equipo."; return; }
            // The normalised text is written back only without a favourite, because writing Text
            // would clear selectedDevice.
            if (selected == null && receiver.Text != peer) receiver.Text = peer;
            var membership = organizations.SelectedItem as Membership;
            // Without a session or a company, the message is shown in the account dialog, which is
            // opened so the user can fix it.
            if (api == null || membership == null) { accountFeedback.Text = api == null ? "Inicia sesión con una cuenta autorizada para solicitar acceso." : "Tu cuenta necesita una empresa activa que autorice la asistencia."; OpenAccount(); return; }
            var existing = windows.FirstOrDefault(w => !w.Ended && w.ReceiverId == peer);
            if (existing != null) {
                // A live viewer for the same code is reused. It is refused only when the favourite
                // carries a stable id that differs from the viewer's.
                if (selected != null && !String.IsNullOrEmpty(selected.StableId) && selected.StableId != existing.StableReceiverId) {
                    feedback.Text = "El visor abierto para ese código aún no confirma la identidad de este favorito."; return;
                }
                existing.SetRecipientLabel(DeviceCaption(existing.StableReceiverId, peer));
                if (existing.WindowState == FormWindowState.Minimized) existing.WindowState = FormWindowState.Normal;
                existing.Activate(); return;
            }
            // Counts only viewers that have not ended, so closed or ended ones free a slot.
            if (windows.Count(w => !w.Ended) >= 3) { feedback.Text = "Este visor ya tiene tres solicitudes o conexiones. Cierra una para solicitar otro equipo."; return; }
            changing = true; SetButtons();
            try {
                var body = new Dictionary<string, object> { { "receiverId", peer }, { "membershipId", membership.Id } };
                if (selected != null && !String.IsNullOrEmpty(selected.StableId)) body.Add("stableId", selected.StableId);
                // Server and account are captured before the await, so an acceptance is recorded
                // under the account that made the request. The list is refreshed only if that
                // account is still signed in.
                string historyServer = server, historyAccount = email.Text.Trim();
                var created = await api.Call("POST", "v1/requests", body, deviceToken, null, lifetime.Token);
                lifetime.Token.ThrowIfCancellationRequested();
                var viewer = new DesktopWindow(server, deviceToken, SafeId(Wire.Str(created, "requestId")), peer, selected == null ? null : selected.StableId);
                if (selected != null) viewer.SetRecipientLabel(selected.Caption);
                viewer.SessionAccepted += (stableId, acceptedReceiver) => {
                    try {
                        RecentDevices.Record(historyServer, historyAccount, stableId, acceptedReceiver);
                        if (IsSignedIn && server == historyServer && email.Text.Trim() == historyAccount) recent.RefreshDevices();
                    } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.Cryptography.CryptographicException) {
                        feedback.Text = "Conexión aceptada. Windows no pudo guardar este equipo en el historial.";
                    }
                };
                windows.Add(viewer);
                // On close, the viewer leaves the list, finished release tasks are pruned, and
                // this viewer's Released task is kept for shutdown.
                viewer.FormClosed += delegate { windows.Remove(viewer); releases.RemoveAll(t => t.IsCompleted); releases.Add(viewer.Released); };
                viewer.Show(FindForm());
                feedback.Text = "Solicitud enviada. El receptor puede aceptarla o rechazarla.";
            } catch (Exception ex) { if (!IsDisposed) feedback.Text = Describe(ex); }
            finally { changing = false; SetButtons(); }
        }

        /// <summary>
        /// Local state is cleared before the server call, so the UI shows signed-out at once and
        /// heartbeats stop. The delete uses no lifetime token because StopCore cancels lifetime
        /// before calling this.
        /// </summary>
        async Task SignOut() {
            if (api == null) return;
            changing = true; SetButtons();
            Wire closing = api;
            string finishingLogin = loginId, finishingToken = deviceToken;
            api = null;
            deviceToken = null; loginId = null;
            server = null;
            if (selectedDevice != null) receiver.Clear();
            selectedDevice = null;
            recent.SetAccount(null, null);
            accountFeedback.Text = "";
            if (AccountChanged != null) AccountChanged(this, EventArgs.Empty);
            if (accountUsage != null) accountUsage.Close();
            lease.Stop();
            foreach (var viewer in windows.ToArray()) viewer.Close();
            organizations.Items.Clear();
            try { await closing.Call("DELETE", "v1/device-logins/" + finishingLogin, null, finishingToken); if (!IsDisposed) feedback.Text = "Sesión cerrada."; }
            catch { if (!IsDisposed) feedback.Text = "La sesión local se cerró. El acceso del servidor caducará si perdió conexión."; }
            finally { closing.Dispose(); changing = false; SetButtons(); }
        }

        /// <summary>
        /// Safe to call more than once; every caller gets the same task.
        /// </summary>
        public Task StopAsync() { if (shutdown == null) shutdown = StopCore(); return shutdown; }
        /// <summary>
        /// Cancelling lifetime first aborts in-flight calls. accountAction is captured before
        /// SignOut runs, then viewers are closed and their releases awaited last.
        /// </summary>
        async Task StopCore() {
            lease.Stop(); lifetime.Cancel();
            Task pendingAction = accountAction;
            if (api != null) await SignOut();
            await pendingAction;
            foreach (var viewer in windows.ToArray()) viewer.Close();
            await Task.WhenAll(releases.ToArray());
        }

        /// <summary>
        /// Maps known API codes to fixed messages, for example session_limit to the
        /// three-connection message. Unknown codes use the server's message, and other exceptions
        /// show their own text only for input, IO or data errors.
        /// </summary>
        internal static string Describe(Exception ex) {
            var rejection = ex as ApiException;
            if (rejection != null) {
                switch (rejection.Code) {
                    case "receiver_not_found": return "El receptor no está disponible. Comprueba que sigue abierto y que el ID es correcto.";
                    case "session_limit": return "La cuenta ya tiene tres conexiones abiertas. Cierra una y vuelve a intentarlo.";
                    case "not_found": case "resource_expired": return "La sesión o la solicitud ha terminado.";
                    default: return rejection.Message;
                }
            }
            return ex is ArgumentException || ex is IOException || ex is InvalidDataException ? ex.Message : "No se pudo completar la operación. Comprueba la dirección del servidor y la conexión.";
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string text);

        /// <summary>
        /// Cleanup if StopAsync was not awaited: the logout is started without waiting, and its
        /// Wire is disposed when the call completes.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                lease.Dispose();
                if (accountUsage != null) accountUsage.Close();
                accountDialog.Dispose();
                recent.Dispose();
                if (!lifetime.IsCancellationRequested) lifetime.Cancel();
                foreach (var viewer in windows.ToArray()) viewer.Close();
                if (api != null) {
                    Wire closing = api;
                    var pendingLogout = closing.Call("DELETE", "v1/device-logins/" + loginId, null, deviceToken);
                    // Reading t.Exception marks a fault as observed, so a failed logout does not
                    // surface as an unobserved task exception.
                    pendingLogout.ContinueWith(delegate(Task<System.Collections.Generic.Dictionary<string, object>> t) { if (t.IsFaulted) GC.KeepAlive(t.Exception); closing.Dispose(); }, TaskScheduler.Default);
                    api = null; deviceToken = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}

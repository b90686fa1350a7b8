using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using GalnelixBusiness;

namespace BridaRel
{
    /// <summary>
    /// Process entry point: it sets network defaults and the DPI mode before any window exists,
    /// then runs one PortableForm until it closes.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The newer per-context DPI call; Main falls back to SetProcessDPIAware when this returns
        /// false or is missing from user32.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool SetProcessDpiAwarenessContext(IntPtr mode);

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread for clipboard, dialogs and
        /// COM-based controls.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Leaves the TLS version choice to the operating system rather than pinning one in
            // code.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.SystemDefault;
            // Lets up to 24 HTTP connections to the same host run at once; the framework default
            // for desktop apps is much lower and would queue parallel requests.
            System.Net.ServicePointManager.DefaultConnectionLimit = 24;
            // Request bodies go out at once instead of waiting for a 100-Continue reply from the
            // server first.
            System.Net.ServicePointManager.Expect100Continue = false;
            try
            {
                // Match the headless capture's physical-pixel coordinates exactly.
                // Input injection uses absolute virtual-desktop coordinates; otherwise
                // several scaled displays can produce different mapping axes.
                if (!SetProcessDpiAwarenessContext(new IntPtr(-4)))
                {
                    // The newer mode was refused, so the process is at least marked system DPI
                    // aware.
                    SetProcessDPIAware();
                }
            }
            catch (System.EntryPointNotFoundException)
            {
                // Older Windows versions lack the per-context entry point, and the P/Invoke throws
                // on the first call instead of returning false.
                SetProcessDPIAware();
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // An optional first argument replaces the default service address; any further
            // arguments are ignored.
            Application.Run(args.Length > 0 ? new PortableForm(args[0]) : new PortableForm());
        }
    }

    internal sealed class ReceiverFrame
    {
        public string[] Monitors;
        public int MonitorIndex;
        public string Jpeg;
        public string Topology;
    }

    /// <summary>
    /// Derives a stable, per-server receiver ID from one random per-user secret, so the same user
    /// gets the same ID for a server across runs, but different servers see unrelated IDs.
    /// </summary>
    internal static class ReceiverIdentity
    {
        /// <summary>
        /// Keeps the key under the user's local application data folder; CreateDirectory does
        /// nothing when the folder already exists.
        /// </summary>
        internal static string ForServer(string endpoint)
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string root = Path.Combine(appData, "GalnelixBusiness");
            Directory.CreateDirectory(root);
            return ForServer(Path.Combine(root, "receiver-key.bin"), endpoint);
        }

        /// <summary>
        /// The path overload does the work. It creates the key file once if needed, then always
        /// reads it back from disk, so a racing instance's key wins over this one's.
        /// </summary>
        internal static string ForServer(string path, string endpoint)
        {
            byte[] key;
            if (!File.Exists(path))
            {
                // A unique temporary name keeps two instances that create the key at the same
                // moment from writing the same file.
                string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                key = new byte[32];
                try
                {
                    using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                        random.GetBytes(key);
                    // The key is stored only in DPAPI-protected form with CurrentUser scope, so
                    // only the same Windows user can unprotect it.
                    File.WriteAllBytes(temporaryPath, ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser));
                    try
                    {
                        // File.Move does not overwrite here, so if another instance already placed
                        // the key, this throws IOException instead of replacing it.
                        File.Move(temporaryPath, path);
                    }
                    catch (IOException)
                    {
                        // Another Galnelix instance may create the per-user key first. An
                        // atomic replacement would clear its existing favorite IDs.
                        if (!File.Exists(path)) throw;
                    }
                }
                finally
                {
                    // Wipes the plaintext key from memory and removes the temporary file whenever
                    // the move did not consume it, including after failures.
                    Array.Clear(key, 0, key.Length);
                    if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                }
            }
            // Reads whichever key is now on disk, whether it was just written here or by another
            // instance.
            key = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            try
            {
                // A protected file that decrypts to anything other than 32 bytes is rejected
                // rather than used as an HMAC key.
                if (key.Length != 32) throw new InvalidDataException("No se pudo leer la identidad de recepción.");
                // Hashing the validated absolute URI means different spellings of one server
                // address that normalize alike yield the same ID.
                string normalized = EndpointValidator.Validate(endpoint).AbsoluteUri;
                using (var hmac = new HMACSHA256(key))
                {
                    // URL-safe Base64 without padding: the 32-byte HMAC encodes to 44 characters
                    // ending in one '=', which is trimmed to 43, with '+' and '/' swapped for '-'
                    // and '_'.
                    return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(normalized)))
                        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                }
            }
            finally { Array.Clear(key, 0, key.Length); }
        }
    }

    /// <summary>
    /// Main window: a brand rail on the left switches between the assist, receive and
    /// recent-history pages stacked in one workspace panel.
    /// </summary>
    internal sealed class PortableForm : Form
    {
        readonly ReceiverPage receiver;
        readonly OperatorPage operatorPage;
        /// <summary>
        /// Current service address; both pages read it through delegates, so a change made in
        /// Configure reaches their later connections.
        /// </summary>
        string endpoint;
        /// <summary>
        /// Shutdown flags: closing marks that stopping has begun, and readyToClose lets the final
        /// Close go through.
        /// </summary>
        bool closing, readyToClose;
        readonly BrandRail rail;
        readonly Panel workspace;
        readonly TableLayoutPanel layout;
        readonly TableLayoutPanel pages;
        readonly Label pageTitle;
        readonly ProfileButton account;
        readonly Panel history;
        readonly Label historyGuest;

        public PortableForm()
            : this(ServiceAddress.Default)
        {
        }

        /// <summary>
        /// Builds the whole shell, wires page, rail and account events, picks the first page, and
        /// registers shown and closing handlers.
        /// </summary>
        internal PortableForm(string serviceUrl)
        {
            endpoint = serviceUrl;
            Text = "Galnelix portátil · Asistencia remota";
            Icon = Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location);
            Font = new Font("Segoe UI", 10F);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            // Sizes the window to the work area of the monitor under the cursor, capped at 990 by
            // 624; an 800 by 600 work area gives 776 by 544.
            Rectangle screen = Screen.FromPoint(Cursor.Position).WorkingArea;
            ClientSize = new Size(Math.Min(990, screen.Width - 24), Math.Min(624, screen.Height - 56));
            MinimumSize = new Size(595, 450);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Ui.Canvas;

            // Two columns: the rail at a fixed 212 pixels, which SizeWorkspace later rescales, and
            // the pages taking the rest.
            layout = new TableLayoutPanel { Name = "ShellLayout", Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 2, Margin = Padding.Empty, BackColor = Ui.Canvas };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 212)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); Controls.Add(layout);
            // A loopback address switches on local mode, which shows the server label and gives
            // the rail's settings button a handler.
            bool local = new Uri(serviceUrl).IsLoopback;
            rail = new BrandRail(local) { TabIndex = 0 };
            pages = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Ui.Canvas, Margin = Padding.Empty, TabIndex = 1 };
            pages.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); pages.RowStyles.Add(new RowStyle(SizeType.AutoSize)); pages.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 0, 0, 9), TabIndex = 0 };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pageTitle = Ui.Title("Asistir a un equipo"); pageTitle.Anchor = AnchorStyles.Left; pageTitle.Margin = Padding.Empty;
            account = new ProfileButton();
            account.Name = "OpenAccount";
            account.Margin = new Padding(8, 0, 0, 0);
            account.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            header.Controls.Add(pageTitle, 0, 0);
            header.Controls.Add(account, 1, 0);
            // The settings action stays in the rail so account identity keeps its vertical lane.
            workspace = new Panel { Name = "Workspace", Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Ui.Canvas, TabIndex = 1 };
            layout.Controls.Add(rail, 0, 0); layout.Controls.Add(pages, 1, 0);
            pages.Controls.Add(header, 0, 0); pages.Controls.Add(workspace, 0, 1);
            receiver = new ReceiverPage(delegate { return endpoint; }) { Dock = DockStyle.Fill, Visible = false };
            // Keep reception reachable but focus the dominant participant task. The title above plus
            // the large visual and generated ID communicate enough identity without a second header.
            foreach (Control heading in receiver.Controls.Find("ReceiverHeading", true)) heading.Visible = false;
            operatorPage = new OperatorPage(delegate { return endpoint; }) { Name = "OperatorPage", Dock = DockStyle.Fill };
            workspace.Controls.Add(receiver);
            workspace.Controls.Add(operatorPage);
            // Session history is personal. Guests still reach the workspace directly, but are never
            // shown another computer's local recent-device file.
            history = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = Ui.Canvas };
            historyGuest = Ui.Muted("Inicia sesión con la cuenta de tu empresa para ver tus equipos recientes y favoritos.");
            historyGuest.Dock = DockStyle.Top;
            history.Controls.Add(historyGuest);
            // The recent-device panel is moved out of the operator page into the history page,
            // where it is shown only to signed-in users.
            operatorPage.RecentPanel.Dock = DockStyle.Fill;
            operatorPage.RecentPanel.Visible = false;
            history.Controls.Add(operatorPage.RecentPanel);
            workspace.Controls.Add(history);
            receiver.AssistanceRequested += delegate { SelectPage(NavItem.Receive); };
            operatorPage.RecentDeviceChosen += delegate { SelectPage(NavItem.Assist); };
            account.Click += delegate { operatorPage.OpenAccount(); };
            // Each account change updates the profile button and swaps the recent list with the
            // guest message; exactly one of the two is visible.
            operatorPage.AccountChanged += delegate {
                account.SetAccount(operatorPage.AccountEmail);
                operatorPage.RecentPanel.Visible = operatorPage.IsSignedIn;
                historyGuest.Visible = !operatorPage.IsSignedIn;
            };
            rail.Receive.Click += delegate { SelectPage(NavItem.Receive); };
            rail.Assist.Click += delegate { SelectPage(NavItem.Assist); };
            rail.Recent.Click += delegate { SelectPage(NavItem.Recent); };
            // Only in local mode can the server be changed; remote mode leaves Settings unwired
            // and shows no server label.
            if (local) { rail.Settings.Click += delegate { Configure(); }; rail.Settings.TabIndex = 3; ShowEndpoint(); }
            rail.Assist.TabIndex = 0; rail.Receive.TabIndex = 1; rail.Recent.TabIndex = 2;
            // The layout is recomputed on resize, on handle creation when the real DPI is known,
            // and once right away.
            SizeChanged += delegate { SizeWorkspace(); };
            HandleCreated += delegate { SizeWorkspace(); };
            SizeWorkspace();
            SelectPage(NavItem.Assist);
            Shown += delegate { operatorPage.FocusReceiverId(); };
            // With a remote server, reception opens by itself as soon as the window appears.
            if (!local) Shown += delegate { receiver.OpenReception(); };
            FormClosing += OnClosing;
        }

        // Switch to a compact rail on narrow windows. The twelve-pixel bottom
        // padding keeps the page content clear of the window's lower edge.
        void SizeWorkspace()
        {
            using (Graphics scale = CreateGraphics())
            {
                float dpiScale = scale.DpiX / 96F;
                // Compares physical pixels with a DPI-scaled threshold: at 144 DPI the scale is
                // 1.5, so under 1215 pixels of width the rail turns compact at 93 pixels wide.
                bool compact = ClientSize.Width < 810F * dpiScale;
                rail.Compact = compact;
                layout.ColumnStyles[0].Width = (compact ? 62 : 212) * dpiScale;
                // The process is DPI aware, so ClientSize is in physical pixels; the
                // threshold, rail width and page insets are all scaled to match.
                int inset = (int)((compact ? 16 : 28) * dpiScale);
                pages.Padding = new Padding(inset, (int)((compact ? 18 : 24) * dpiScale),
                    inset, (int)(12 * dpiScale));
            }
        }

        /// <summary>
        /// Shows exactly one of the three pages and marks the matching rail button, so visibility
        /// and selection cannot drift apart.
        /// </summary>
        void SelectPage(NavItem item)
        {
            // Suspending layout stops the workspace from laying out after each of the visibility
            // changes below.
            workspace.SuspendLayout();
            bool receive = item == NavItem.Receive, assist = item == NavItem.Assist;
            rail.Receive.Selected = receiver.Visible = receive;
            rail.Assist.Selected = operatorPage.Visible = assist;
            rail.Recent.Selected = history.Visible = item == NavItem.Recent;
            // Recent devices are reloaded only for a signed-in user and only when that page is
            // opened.
            if (item == NavItem.Recent && operatorPage.IsSignedIn) operatorPage.RecentPanel.RefreshDevices();
            (receive ? (Control)receiver : (assist ? operatorPage : history)).BringToFront();
            pageTitle.Text = receive ? rail.Receive.Text : (assist ? rail.Assist.Text : rail.Recent.Text);
            workspace.ResumeLayout(true);
        }

        void ShowEndpoint()
        {
            Uri uri = new Uri(endpoint);
            // Authority includes the port only when it is not the scheme default.
            rail.Server = uri.IsLoopback ? "Servidor local" : uri.Authority;
        }

        /// <summary>
        /// Modal dialog that edits the server address; the address only changes when validation
        /// succeeds.
        /// </summary>
        void Configure()
        {
            using (Form dialog = new Form { Name = "ServerSettingsDialog", Text = "Galnelix · Configurar servidor", ClientSize = new Size(488, 242),
                BackColor = Ui.Canvas, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, ShowInTaskbar = false,
                MaximizeBox = false, MinimizeBox = false, Icon = Icon, Font = Font, AutoScaleDimensions = new SizeF(96F, 96F), AutoScaleMode = AutoScaleMode.Dpi })
            {
                TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22, 16, 22, 16), ColumnCount = 1, RowCount = 5 };
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                // Four auto-sized rows hold the title, label, box and hint; the fifth row takes
                // the remaining height and holds the buttons.
                for (int item = 0; item < 4; item++) panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                dialog.Controls.Add(panel);
                panel.Controls.Add(Ui.Title("Configurar servidor"), 0, 0);
                panel.Controls.Add(Ui.Label("Dirección del servidor de tu organización", false), 0, 1);
                TextBox address = Ui.Box(false); address.Name = "ServerAddress"; address.AccessibleName = "Dirección del servidor"; address.Dock = DockStyle.Top;
                address.Margin = new Padding(0, 0, 0, 5); address.MaxLength = 2048; address.Text = endpoint; panel.Controls.Add(address, 0, 2);
                Label hint = Ui.Muted("Esta dirección se usará en las nuevas conexiones hasta que cierres Galnelix."); hint.Dock = DockStyle.Fill; panel.Controls.Add(hint, 0, 3);
                Button apply = Ui.Button("Usar este servidor"); Ui.Primary(apply); Button cancel = Ui.Button("Cancelar");
                cancel.Name = "CancelServerSettings";
                cancel.DialogResult = DialogResult.Cancel;
                apply.Click += delegate {
                    // Stores the normalized absolute URI; an ArgumentException shows its message
                    // and returns, so the dialog stays open with the old endpoint unchanged.
                    try { endpoint = EndpointValidator.Validate(address.Text).AbsoluteUri; }
                    catch (ArgumentException problem) { MessageBox.Show(dialog, problem.Message, dialog.Text); return; }
                    ShowEndpoint();
                    // Setting DialogResult on a modal form closes it, so ShowDialog returns after
                    // a valid address.
                    dialog.DialogResult = DialogResult.OK;
                };
                FlowLayoutPanel buttons = Ui.Row();
                buttons.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                buttons.Controls.Add(cancel); buttons.Controls.Add(apply); panel.Controls.Add(buttons, 0, 4);
                // Enter runs the same validation as clicking apply; Escape cancels.
                dialog.AcceptButton = apply;
                dialog.CancelButton = cancel;
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Two-pass close: the first request is cancelled while both pages stop, then a second,
        /// posted Close finishes once readyToClose is set.
        /// </summary>
        async void OnClosing(object sender, FormClosingEventArgs args)
        {
            if (readyToClose) return;
            args.Cancel = true;
            // Close requests that arrive while stopping is under way are cancelled and otherwise
            // ignored.
            if (closing) return;
            closing = true;
            // Disabling the form blocks input on a window that is partway through shutdown.
            Enabled = false;
            try
            {
                Task stopping = Task.WhenAll(receiver.StopAsync(), operatorPage.StopAsync());
                // Never pin interactive shutdown indefinitely on a slow network or remote peer.
                await Task.WhenAny(stopping, Task.Delay(2500));
                // The stop task is awaited only if it finished within the timeout, which surfaces
                // its exceptions; a slower stop is left running.
                if (stopping.IsCompleted) await stopping;
            }
            catch (Exception) { }
            readyToClose = true;
            // Mono ignores Close on a disabled form, so the form is enabled again for the final close.
            Enabled = true;
            // The close is posted to the message loop, so it runs after this handler returns, and
            // the new FormClosing sees readyToClose and lets it through.
            BeginInvoke(new Action(Close));
        }
    }
}

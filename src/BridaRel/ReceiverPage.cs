/*
 * Builds a Windows Forms page that gets a receiver ID from a server, waits for an assistance
 * request and shares screen frames once the user approves. StartAsync owns one Run at a time. It
 * registers, then polls the receiver state, passing "requested" states to HandleRequest and
 * "active" states to ShareFrame until the server says "ended", a step fails or the run is
 * cancelled. The user's button choice is stored in Run.Decision by Decide, and the next poll picks
 * it up and posts it. While sharing, a topmost SharingBanner and a SessionExchange stay open.
 * Detach closes them, resets the page and asks the server to delete the receiver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using GalnelixBusiness;
using System.Web.Script.Serialization;

namespace BridaRel
{
    public sealed class ReceiverPage : UserControl
    {
        /// <summary>
        /// Raised from HandleRequest once for each new pair of request ID and operator text, not on
        /// every poll that repeats the same request.
        /// </summary>
        public event Action AssistanceRequested;
        /// <summary>
        /// Read at the start of each run, so a changed server address takes effect the next time
        /// reception is activated.
        /// </summary>
        private readonly Func<string> endpoint;
        /// <summary>
        /// Supplies monitor capture, click injection and the local preview. The public constructor
        /// passes the Windows implementation, and the internal constructors accept another one.
        /// </summary>
        private readonly IReceiverDesktop desktop;
        /// <summary>
        /// Maps the endpoint to the receiverKey sent at registration. The shorter constructors pass
        /// ReceiverIdentity.ForServer.
        /// </summary>
        private readonly Func<string, string> receiverKey;
        private readonly Button start, stop, copy, see, click, deny, preview;
        private readonly TextBox id;
        private readonly Label status;
        private readonly Label who;
        private readonly Label availability;
        /// <summary>
        /// Holds the view, clicks and deny buttons. It is shown only while a request waits for a
        /// decision.
        /// </summary>
        private readonly FlowLayoutPanel decisions;
        private readonly Button openExchange = Ui.Button("Intercambio");
        /// <summary>
        /// The current activation, or null when idle. StartAsync, Decide and Detach all check it.
        /// Detach clears it first, so a polling loop that finishes later sees it has been replaced
        /// and does not reset the page again.
        /// </summary>
        private Run run;
        /// <summary>
        /// Banner of the active session. A non-null value means ShareFrame has already done its
        /// one-time setup for the session.
        /// </summary>
        private SharingBanner banner;
        public ReceiverPage(Func<string> endpoint)
            : this(endpoint, new WindowsReceiverDesktop()) { }
        internal ReceiverPage(Func<string> endpoint, IReceiverDesktop desktop)
            : this(endpoint, desktop, ReceiverIdentity.ForServer) { }
        /// <summary>
        /// Lays out three cards top to bottom (ID, permissions, monitors) and wires the buttons. No
        /// network call happens until OpenReception or the start button runs.
        /// </summary>
        internal ReceiverPage(Func<string> endpoint, IReceiverDesktop desktop,
            Func<string, string> receiverKey)
        {
            this.endpoint = endpoint; this.desktop = desktop; this.receiverKey = receiverKey;
            Dock = DockStyle.Fill; BackColor = Ui.Canvas; AutoScroll = true;
            TableLayoutPanel root = Column();
            Controls.Add(root);
            Label title = Ui.Title("Recibir asistencia"); title.Name = "ReceiverHeading";
            title.Margin = new Padding(0, 0, 0, 4); AddRow(root, title);
            Label muted = Ui.Muted("Comparte el ID de este equipo con tu técnico para recibir una solicitud.");
            muted.Margin = new Padding(0, 0, 0, 18); AddRow(root, muted);
            TableLayoutPanel idSection = Section(root);
            TableLayoutPanel idHeader = Pair();
            idHeader.Controls.Add(SectionTitle("ID de este equipo", SectionIcon.Identity), 0, 0);
            availability = new Label {
                Text = "Inactivo", AutoSize = true, Anchor = AnchorStyles.Right,
                UseMnemonic = false, Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Padding = new Padding(9, 3, 9, 3), Margin = Padding.Empty
            };
            idHeader.Controls.Add(availability, 1, 0); AddRow(idSection, idHeader);
            id = Ui.Box(false); id.Name = "receiverId"; id.ReadOnly = true;
            id.AccessibleName = "ID de este receptor";
            Color idBack = Color.FromArgb(241, 245, 255);
            id.Dock = DockStyle.Fill; id.BorderStyle = BorderStyle.None;
            id.BackColor = idBack; id.ForeColor = Ui.Ink;
            id.Font = new Font("Consolas", 25, FontStyle.Bold); id.Margin = Padding.Empty;
            // The frame height is the ID box's preferred height plus the 12 px of vertical
            // padding, so the placeholder label and the box fill the same area.
            Panel idFrame = new Panel {
                Height = id.PreferredHeight + 12, Dock = DockStyle.Top,
                BackColor = idBack, Padding = new Padding(12, 6, 12, 6),
                Margin = new Padding(0, 9, 0, 8)
            };
            Label emptyId = new Label {
                Text = "···· – ···· – ····", Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Font = new Font("Consolas", 17, FontStyle.Bold),
                ForeColor = Color.FromArgb(94, 113, 148), BackColor = idBack,
                Margin = Padding.Empty, AccessibleName = "Aún no se ha generado un ID"
            };
            idFrame.Controls.Add(id); idFrame.Controls.Add(emptyId);
            id.Visible = false;
            // Exactly one of the box and the placeholder is visible. The placeholder shows while
            // the text is empty, the box shows once StartAsync fills in the ID, and the
            // placeholder shows again after Detach clears it.
            id.TextChanged += delegate { id.Visible = id.TextLength > 0; emptyId.Visible = id.TextLength == 0; };
            AddRow(idSection, idFrame);
            FlowLayoutPanel idActions = Ui.Row();
            start = Ui.Button("Activar recepción");
            start.Name = "startReceiver"; Ui.Primary(start);
            copy = Ui.Button("Copiar ID"); copy.Enabled = false;
            idActions.Controls.Add(start); idActions.Controls.Add(copy);
            AddRow(idSection, idActions);

            TableLayoutPanel permSection = Section(root);
            TableLayoutPanel permHeader = Pair();
            Label permTitle = SectionTitle("Permisos de asistencia", SectionIcon.Permission);
            permTitle.Anchor = AnchorStyles.Left;
            permHeader.Controls.Add(permTitle, 0, 0);
            stop = Ui.Button("Detener"); stop.Name = "stopReceiver"; stop.Enabled = false;
            stop.Margin = Padding.Empty; StyleStop(stop);
            permHeader.Controls.Add(stop, 1, 0); AddRow(permSection, permHeader);
            status = Ui.Muted("Tú eliges quién puede ver tu pantalla y quién puede hacer clic.");
            status.Name = "receiverStatus"; status.Margin = new Padding(0, 6, 0, 0); AddRow(permSection, status);
            who = Ui.Label("", false); who.Name = "requestedBy"; who.Margin = new Padding(0, 5, 0, 0);
            // The requester line is hidden whenever its text is empty, so clearing who.Text also
            // hides it.
            who.Visible = false; who.TextChanged += delegate { who.Visible = who.Text.Length > 0; };
            AddRow(permSection, who);
            decisions = Ui.Row(); decisions.Visible = false; decisions.Margin = new Padding(0, 7, 0, 0);
            AddRow(permSection, decisions);
            see = Ui.Button("Solo ver"); see.Name = "approveView"; Ui.Primary(see);
            click = Ui.Button("Permitir clics"); click.Name = "approveClicks";
            deny = Ui.Button("Rechazar"); deny.Name = "denyRequest";
            decisions.Controls.Add(see); decisions.Controls.Add(click); decisions.Controls.Add(deny);
            // The exchange button sits in its own row, which ShareFrame shows and Detach hides
            // again.
            openExchange.Name = "ReceiverExchange"; openExchange.Visible = false;
            FlowLayoutPanel exchangeActions = Ui.Row();
            exchangeActions.Controls.Add(openExchange);
            AddRow(permSection, exchangeActions);
            exchangeActions.Visible = false;
            // The click does nothing unless the current run has an exchange, which exists only
            // after the first shared frame.
            openExchange.Click += delegate { if (run != null && run.Exchange != null) run.Exchange.Open(FindForm(), null); };

            TableLayoutPanel monitorSection = Section(root);
            TableLayoutPanel monitorHeader = Pair();
            TableLayoutPanel monitorText = Column();
            AddRow(monitorText, SectionTitle("Monitores locales", SectionIcon.Monitors));
            Label monitorHelp = Ui.Muted("Revisa qué pantalla podrá ver el técnico.");
            monitorHelp.Margin = new Padding(0, 3, 8, 0); AddRow(monitorText, monitorHelp);
            monitorHeader.Controls.Add(monitorText, 0, 0);
            preview = Ui.Button("Vista previa");
            preview.Name = "previewMonitors"; preview.AccessibleName = "Vista previa de mis monitores";
            preview.Anchor = AnchorStyles.Right; preview.Margin = Padding.Empty;
            monitorHeader.Controls.Add(preview, 1, 0); AddRow(monitorSection, monitorHeader);

            SetAvailability("Inactivo");
            start.Click += delegate { OpenReception(); };
            // Awaits the full Detach, including the server delete with its short timeout.
            stop.Click += async delegate { await StopAsync(); };
            preview.Click += delegate {
                // Preview is refused once a decision is recorded or a session exists, so the local
                // dialog cannot open while a session is being approved or is running.
                if (run != null && (run.Decision > 0 || !string.IsNullOrEmpty(run.SessionId))) return;
                using (LocalPreviewDialog dialog = new LocalPreviewDialog(desktop))
                    dialog.ShowDialog(FindForm());
            };
            copy.Click += delegate {
                // Clipboard access can throw ExternalException when another process holds the
                // clipboard; the status line then tells the user to copy the ID by hand.
                try { if (id.Text.Length > 0) Clipboard.SetText(id.Text); }
                catch (ExternalException) { status.Text = "Selecciona el ID y cópialo manualmente."; }
            };
            // Decision codes: 1 means view only, 2 means view plus clicks and -1 means deny; 0
            // means undecided.
            see.Click += delegate { Decide(1); };
            click.Click += delegate { Decide(2); };
            deny.Click += delegate { Decide(-1); };
        }
        /// <summary>
        /// A single full-width column that adds rows as needed and shrinks to its content. Every
        /// stacked layout here starts from it.
        /// </summary>
        private static TableLayoutPanel Column()
        {
            TableLayoutPanel layout = new TableLayoutPanel {
                ColumnCount = 1, Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                GrowStyle = TableLayoutPanelGrowStyle.AddRows, Margin = Padding.Empty
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return layout;
        }
        /// <summary>
        /// Keeps Column's 100% first column, which takes the remaining width, and adds an autosized
        /// second column for a badge or button on the right.
        /// </summary>
        private static TableLayoutPanel Pair()
        {
            TableLayoutPanel layout = Column();
            layout.ColumnCount = 2;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            return layout;
        }
        /// <summary>
        /// The row index comes from the number of row styles, so each call places its child one row
        /// below the last child added through this method.
        /// </summary>
        private static void AddRow(TableLayoutPanel parent, Control child)
        {
            int row = parent.RowStyles.Count; parent.RowCount = row + 1;
            parent.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            child.Dock = DockStyle.Top; parent.Controls.Add(child, 0, row);
        }
        /// <summary>
        /// Wraps a new column in a card and returns the column. The card does not autosize;
        /// instead, each time the content resizes, the card's height is set to the content height
        /// plus the card's vertical padding.
        /// </summary>
        private static TableLayoutPanel Section(TableLayoutPanel layout)
        {
            Panel card = Ui.Card(); card.AutoSize = false;
            card.Margin = new Padding(0, 0, 0, 12);
            TableLayoutPanel content = Column();
            content.SizeChanged += delegate { card.Height = content.Height + card.Padding.Vertical; };
            card.Controls.Add(content); AddRow(layout, card); return content;
        }
        private enum SectionIcon { None, Identity, Permission, Monitors }
        /// <summary>
        /// With an icon, the title gets 33 px of left padding, and the Paint handler draws the icon
        /// into that space on every repaint.
        /// </summary>
        private static Label SectionTitle(string text, SectionIcon icon = SectionIcon.None)
        {
            Label title = Ui.Label(text, false);
            title.Font = new Font("Segoe UI", 12, FontStyle.Bold);
            title.Margin = Padding.Empty;
            title.UseMnemonic = false;
            if (icon != SectionIcon.None)
            {
                title.Padding = new Padding(33, 3, 0, 3);
                title.Paint += delegate(object sender, PaintEventArgs e) {
                    Graphics graphics = e.Graphics;
                    GraphicsState state = graphics.Save();
                    // The icon is drawn in a 25 × 25 unit box scaled for DPI. At 144 DPI the scale
                    // is 1.5, so the icon is 37.5 px tall, and a 50 px high label shifts it down
                    // by (50 − 26 × 1.5) / 2 = 5.5 px to centre it.
                    float scale = graphics.DpiX / 96f;
                    graphics.TranslateTransform(0, Math.Max(0, (title.Height - 26 * scale) / 2));
                    graphics.ScaleTransform(scale, scale);
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    using (GraphicsPath path = Ui.Rounded(new RectangleF(0, 0, 25, 25), 6))
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(235, 240, 255)))
                    using (Pen ink = new Pen(Ui.Accent, 1.4f))
                    {
                        graphics.FillPath(fill, path); ink.LineJoin = LineJoin.Round;
                        ink.StartCap = ink.EndCap = LineCap.Round;
                        if (icon == SectionIcon.Identity)
                        {
                            // Identity icon: a hash sign made of two slanted verticals and two
                            // horizontals.
                            graphics.DrawLine(ink, 10, 6, 8, 19); graphics.DrawLine(ink, 16, 6, 14, 19);
                            graphics.DrawLine(ink, 6, 10, 19, 10); graphics.DrawLine(ink, 6, 15, 19, 15);
                        }
                        else if (icon == SectionIcon.Permission)
                        {
                            // Permission icon: a shield outline with a check mark inside.
                            graphics.DrawPolygon(ink, new Point[] { new Point(12, 5), new Point(19, 8),
                                new Point(18, 15), new Point(15, 18), new Point(12, 20), new Point(8, 17),
                                new Point(6, 14), new Point(6, 8) });
                            graphics.DrawLines(ink, new Point[] { new Point(9, 12), new Point(11, 14), new Point(15, 10) });
                        }
                        else
                        {
                            // Any other icon value draws the monitor shape: a screen outline, a
                            // stand and a base.
                            graphics.DrawRectangle(ink, 5, 7, 15, 10);
                            graphics.DrawLine(ink, 12, 17, 12, 20);
                            graphics.DrawLine(ink, 8, 20, 16, 20);
                        }
                    }
                    // Restoring the saved state undoes the translate, scale and smoothing changes,
                    // so later drawing on the same Graphics is unaffected.
                    graphics.Restore(state);
                };
            }
            return title;
        }
        private static void StyleStop(Button button)
        {
            button.ForeColor = Color.FromArgb(145, 49, 49);
            button.FlatAppearance.BorderColor = Color.FromArgb(224, 196, 196);
        }
        /// <summary>
        /// Only the exact text "Inactivo" gets the grey style; any other text gets the green style.
        /// </summary>
        private void SetAvailability(string text)
        {
            availability.Text = text;
            bool inactive = text == "Inactivo";
            availability.ForeColor = inactive ? Ui.MutedInk : Color.FromArgb(24, 94, 78);
            availability.BackColor = inactive ? Color.FromArgb(238, 241, 246) : Color.FromArgb(222, 245, 235);
        }
        /// <summary>
        /// Ignored while a run exists. Control returns to the caller at the first await, so the UI
        /// keeps responding while the run polls.
        /// </summary>
        public async void OpenReception()
        {
            if (run != null) return;
            await StartAsync();
        }
        /// <summary>
        /// Records a choice only when a request is pending, no session exists and nothing has been
        /// chosen yet. The answer itself is posted by HandleRequest on the next poll. A positive
        /// choice also disables the preview button.
        /// </summary>
        private void Decide(int decision)
        {
            if (run == null || string.IsNullOrEmpty(run.RequestId) || !string.IsNullOrEmpty(run.SessionId) || run.Decision != 0) return;
            run.Decision = decision; decisions.Enabled = false; decisions.Visible = false;
            if (decision > 0) preview.Enabled = false;
        }
        /// <summary>
        /// State of one activation, shared by the polling loop, the decision buttons and Detach.
        /// Each activation gets a new Run, so an older loop can tell by reference that it is no
        /// longer current.
        /// </summary>
        private sealed class Run
        {
            public Wire Api;
            public string Endpoint, Token, RequestId, SessionId, Operator, Topology;
            /// <summary>
            /// Cancelled by Detach. The polling loop, its delays and every server call of the run
            /// observe its token.
            /// </summary>
            public readonly CancellationTokenSource Cancel = new CancellationTokenSource();
            public bool AllowClicks;
            /// <summary>
            /// Set by Decide and reset to 0 by ResetRequest or by a new request in HandleRequest.
            /// </summary>
            public int Decision;
            /// <summary>
            /// Created on the first active frame and disposed by Detach.
            /// </summary>
            public SessionExchange Exchange;
        }
        /// <summary>
        /// A small topmost tool window shown while the screen is shared, with a stop button and an
        /// exchange button. It opens without taking focus from the current window.
        /// </summary>
        private sealed class SharingBanner : Form
        {
            protected override bool ShowWithoutActivation { get { return true; } }
            internal readonly Button ExchangeButton = Ui.Button("Intercambio");
            public SharingBanner(string person, bool allowClicks, Action stop, Action openExchange)
            {
                Text = "Galnelix · Compartiendo pantalla"; BackColor = Color.White;
                Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi;
                StartPosition = FormStartPosition.Manual; FormBorderStyle = FormBorderStyle.FixedToolWindow;
                ShowInTaskbar = false; TopMost = true;
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                // Width is 445 unless the primary working area is narrower, in which case it is
                // the area width minus 32. For example, an 400 px area gives 368.
                ClientSize = new System.Drawing.Size(Math.Min(445, area.Width - 32), 98);
                TableLayoutPanel layout = new TableLayoutPanel {
                    Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2,
                    Padding = new Padding(14, 8, 14, 8)
                };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                Label label = ReceiverPage.SectionTitle(
                    allowClicks ? "Visualización y clics" : "Solo visualización");
                label.Anchor = AnchorStyles.Left;
                Label personLabel = new Label {
                    Text = person, Dock = DockStyle.Fill, AutoEllipsis = true,
                    ForeColor = Ui.MutedInk, UseMnemonic = false, Margin = Padding.Empty
                };
                Button stopButton = Ui.Button("Detener ahora"); ReceiverPage.StyleStop(stopButton);
                stopButton.Margin = Padding.Empty;
                stopButton.Click += delegate { stop(); };
                layout.Controls.Add(label, 0, 0); layout.Controls.Add(stopButton, 1, 0);
                layout.Controls.Add(personLabel, 0, 1);
                ExchangeButton.Name = "BannerExchange";
                ExchangeButton.Margin = Padding.Empty;
                ExchangeButton.Anchor = AnchorStyles.Right;
                ExchangeButton.Click += delegate { openExchange(); };
                layout.Controls.Add(ExchangeButton, 1, 1);
                Controls.Add(layout);
                // Added after the layout, so WinForms docks it first and the 4 px accent strip
                // claims the top edge before the filled layout takes the rest.
                Controls.Add(new Panel { Height = 4, Dock = DockStyle.Top, BackColor = Ui.Accent });
                // Places the banner 12 px in from the right edge and 8 px below the top of the
                // primary working area, but never to the left of the area's left edge.
                Location = new System.Drawing.Point(Math.Max(area.Left, area.Right - Width - 12), area.Top + 8);
            }
        }
        /// <summary>
        /// Runs one activation from registration through teardown. Every exception inside the loop
        /// is turned into the status message shown after Detach.
        /// </summary>
        private async Task StartAsync()
        {
            if (run != null) return;
            // Assigning run before the first await means a second click that arrives during
            // registration returns at the guard.
            Run current = new Run(); run = current;
            // Default message used when the loop ends because the server reports "ended" or the
            // granted session is gone.
            string message = "La sesión terminó. Puedes volver a activar la recepción.";
            try
            {
                start.Enabled = false; stop.Enabled = true; status.Text = "Solicitando ID…";
                // The Wire is created from the endpoint read now and kept for the whole run, and
                // Detach later reuses the same endpoint for its delete call.
                current.Endpoint = endpoint(); current.Api = new Wire(current.Endpoint); CancellationToken token = current.Cancel.Token;
                Dictionary<string, object> generated;
                try
                {
                    generated = await current.Api.Call("POST", "v1/receivers",
                        new { receiverKey = receiverKey(current.Endpoint) }, null, null, token);
                }
                catch (ApiException error)
                {
                    // A 400 invalid_request answer to registration is replaced with a message
                    // asking for a newer server; every other API error is rethrown unchanged.
                    if (error.Code == "invalid_request" && error.StatusCode == 400)
                        throw new InvalidOperationException("Comprueba que el servidor de Galnelix esté actualizado a 0.7 o posterior.", error);
                    throw;
                }
                // The token is read and cancellation is checked before the ID is shown, so a stop
                // during registration ends the run here without displaying an ID.
                current.Token = Required(generated, "receiverToken"); token.ThrowIfCancellationRequested();
                id.Text = Required(generated, "receiverId"); SetAvailability("ID activo"); copy.Enabled = true;
                status.Text = "Esperando una solicitud.";
                while (!token.IsCancellationRequested)
                {
                    Dictionary<string, object> state = await current.Api.Call("GET", "v1/receiver", null, current.Token, null, token);
                    token.ThrowIfCancellationRequested();
                    string value = Required(state, "state");
                    // "ended" leaves the loop with the default message. "active" shares a frame.
                    // Any other state after a session was granted also ends the loop. "requested"
                    // and "waiting" handle the pending request, and any other state fails the run.
                    if (value == "ended") break;
                    if (value == "active") await ShareFrame(current, state, token);
                    else if (!string.IsNullOrEmpty(current.SessionId)) break;
                    else if (value == "requested") await HandleRequest(current, state, token);
                    else if (value == "waiting") ResetRequest(current);
                    else throw new InvalidDataException("Estado de recepción desconocido.");
                    // Polls every 300 ms while sharing and every 600 ms otherwise. The delay uses
                    // the run's token, so a stop interrupts it immediately.
                    await Task.Delay(value == "active" ? 300 : 600, token);
                }
            }
            // Only this run's own stop is a plain stop; a request that timed out is a failure with its reason.
            catch (OperationCanceledException) when (current.Cancel.IsCancellationRequested) { message = "Recepción detenida."; }
            catch (Exception error) { message = "Recepción detenida. " + Display(error.Message); }
            try
            {
                // Only a run that is still current detaches. If Stop already ran, run is null or a
                // newer Run, and the page is not reset a second time.
                if (run == current) await Detach(current, message);
            }
            finally
            {
                // The run's Wire and token source are disposed on every exit path, after Detach
                // has already cancelled the token.
                if (current.Api != null) current.Api.Dispose();
                current.Cancel.Dispose();
            }
        }
        /// <summary>
        /// Called on every "waiting" poll, so calling it repeatedly has no further effect. It
        /// clears the request, operator and decision so that a later request starts fresh, and it
        /// re-enables preview.
        /// </summary>
        private void ResetRequest(Run current)
        {
            current.RequestId = null; current.Operator = null; current.Decision = 0; current.AllowClicks = false;
            who.Text = ""; preview.Enabled = true; decisions.Enabled = false; decisions.Visible = false;
            status.Text = "Esperando una solicitud.";
        }
        /// <summary>
        /// Called on each "requested" poll. A new request ID or operator text resets the decision
        /// and shows the buttons. A repeated request does nothing until Decide stores a choice, and
        /// the next poll then posts that choice.
        /// </summary>
        private async Task HandleRequest(Run current, Dictionary<string, object> state, CancellationToken cancel)
        {
            string requestId = Required(state, "requestId");
            string person = Display(Required(state, "operatorEmail")) + " · " +
                Display(Required(state, "organizationName"));
            // If the request ID stays the same but the organization name changes, the shown person
            // is replaced and any choice not yet posted is discarded.
            if (current.RequestId != requestId || current.Operator != person)
            {
                current.RequestId = requestId; current.Decision = 0; current.Operator = person;
                who.Text = person; status.Text = "Esta persona solicita asistencia. Elige qué le permites hacer.";
                preview.Enabled = true; decisions.Enabled = true; decisions.Visible = true;
                Action requested = AssistanceRequested;
                if (requested != null) requested();
            }
            if (current.Decision == 0) return;
            // The choice is copied before the await, so the posted values and the checks after it
            // use the same decision.
            int decision = current.Decision;
            // approved is true for choices 1 and 2, and controlAllowed only for 2. A choice of -1
            // sends approved false with no control.
            Dictionary<string, object> answer = await current.Api.Call("POST", "v1/receiver/answer",
                new { requestId = requestId, approved = decision > 0, controlAllowed = decision == 2 },
                current.Token, null, cancel);
            cancel.ThrowIfCancellationRequested(); decisions.Visible = false;
            // After a denial, Decision stays -1, so Decide ignores further clicks until a
            // "waiting" poll runs ResetRequest.
            if (decision < 0) { who.Text = ""; status.Text = "Solicitud rechazada."; return; }
            // An approval that the server did not make active fails the whole run; the request is
            // not retried.
            if (Required(answer, "state") != "active") throw new InvalidOperationException("El servidor no autorizó la sesión.");
            current.SessionId = Required(answer, "sessionId");
            // These values are compared with every later "active" state in ShareFrame.
            current.AllowClicks = decision == 2;
        }
        /// <summary>
        /// Called on each "active" poll. It checks that the server's session matches what was
        /// approved, does the one-time banner setup, captures and posts one frame, and then replays
        /// any click inputs returned with the response.
        /// </summary>
        private async Task ShareFrame(Run current, Dictionary<string, object> state, CancellationToken cancel)
        {
            // Any mismatch in session, request, operator text or click permission ends the run.
            // For example, a session approved as view only whose state reports controlAllowed true
            // is rejected.
            if (string.IsNullOrEmpty(current.SessionId) || current.SessionId != Required(state, "sessionId") ||
                current.RequestId != Required(state, "requestId") ||
                current.Operator != Display(Required(state, "operatorEmail")) + " · " + Display(Required(state, "organizationName")) ||
                current.AllowClicks != Wire.Flag(state, "controlAllowed"))
                throw new InvalidOperationException("La sesión no coincide con el permiso que concediste.");
            int expectedMonitor;
            if (!ReadMonitorIndex(state, out expectedMonitor))
                throw new InvalidDataException("El servidor indicó un monitor desconocido.");
            // First active poll of this session: shows the banner, creates the exchange and
            // reveals the exchange row on the page.
            if (banner == null)
            {
                status.Text = current.AllowClicks ? "Compartiendo pantalla y permitiendo clics." :
                    "Compartiendo pantalla en modo de solo lectura.";
                who.Text = current.Operator; SetAvailability("Compartiendo");
                // The banner's stop button stops reception. Its exchange button opens the exchange
                // with the banner as owner, if an exchange exists.
                SharingBanner activeBanner = new SharingBanner(current.Operator, current.AllowClicks, StopFromBanner, delegate {
                    if (current.Exchange != null) current.Exchange.Open(banner, null); });
                banner = activeBanner;
                // The pending callback updates both exchange buttons at once, showing "(1)" while
                // something is pending.
                current.Exchange = new SessionExchange(current.Api, current.SessionId, current.Token, true,
                    current.Operator, delegate(bool pending) {
                        openExchange.Text = activeBanner.ExchangeButton.Text =
                            pending ? "Intercambio (1)" : "Intercambio"; },
                    cancel);
                openExchange.Parent.Visible = true; openExchange.Visible = true;
                // Closing the banner window stops reception only if it is still the current
                // banner. Detach sets banner to null before disposing it, so a close raised during
                // that disposal does not start a second stop.
                activeBanner.FormClosed += delegate { if (banner == activeBanner) BeginStop(); };
                activeBanner.Show();
            }
            // Capture runs on a thread-pool thread so the UI stays responsive during it.
            ReceiverFrame shared = await Task.Run(delegate { return desktop.Capture(expectedMonitor, cancel); }, cancel);
            cancel.ThrowIfCancellationRequested();
            // The monitor layout is recorded from the first frame, and any later change ends the
            // run.
            if (current.Topology != null && shared.Topology != current.Topology)
                throw new InvalidOperationException("Cambió la distribución de los monitores.");
            current.Topology = shared.Topology;
            Dictionary<string, object> posted = await current.Api.Call("POST", "v1/receiver/frame",
                new { sessionId = current.SessionId, jpeg = shared.Jpeg,
                    monitors = shared.Monitors, monitorIndex = shared.MonitorIndex },
                current.Token, null, cancel);
            cancel.ThrowIfCancellationRequested();
            int postedMonitor;
            // Clicks are replayed only when clicks were granted, an exchange exists and is not
            // reviewing, and the server echoed the same monitor index as the frame just posted.
            if (!current.AllowClicks || current.Exchange == null || current.Exchange.Reviewing ||
                !ReadMonitorIndex(posted, out postedMonitor) || postedMonitor != shared.MonitorIndex) return;
            // At most 16 inputs per response are considered. Each one that is not a left or right
            // click on this monitor, with both coordinates in 0..1, is skipped.
            foreach (Dictionary<string, object> input in Wire.Rows(posted, "inputs").Take(16))
            {
                if (Wire.Str(input, "kind") != "click") continue;
                int targetMonitor;
                if (!ReadMonitorIndex(input, out targetMonitor) || targetMonitor != shared.MonitorIndex) continue;
                string button = Wire.Str(input, "button");
                if (button != "left" && button != "right") continue;
                double x, y;
                if (!Coordinate(input, "x", out x) || !Coordinate(input, "y", out y)) continue;
                // The coordinates are fractions of the captured frame. The desktop receives the
                // frame together with them to map them onto the screen.
                desktop.Click(shared, button == "right", x, y);
            }
        }
        /// <summary>
        /// Accepts only a boxed int from 0 to 63. A missing key, a null dictionary or a value of
        /// another type returns false with index -1. A value of 64 sets index to 64 but returns
        /// false.
        /// </summary>
        private static bool ReadMonitorIndex(Dictionary<string, object> obj, out int index)
        {
            index = -1; object value;
            if (obj == null || !obj.TryGetValue("monitorIndex", out value) || !(value is int)) return false;
            index = (int)value;
            return index >= 0 && index < 64;
        }
        /// <summary>
        /// Accepts any value whose invariant-culture text parses as a number in [0, 1]. For
        /// example, 0.5 or "0.5" pass, while 1.2, "0,5" and null fail and leave coordinate outside
        /// the range or 0.
        /// </summary>
        private static bool Coordinate(Dictionary<string, object> command, string key, out double coordinate)
        {
            coordinate = 0; object value;
            return command.TryGetValue(key, out value) && value != null &&
                double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Float, CultureInfo.InvariantCulture, out coordinate) &&
                coordinate >= 0 && coordinate <= 1;
        }
        private void StopFromBanner() { BeginStop(); }
        /// <summary>
        /// Lets event handlers and Dispose start a stop without awaiting its result.
        /// </summary>
        private async void BeginStop() { await StopAsync(); }
        /// <summary>
        /// Completes immediately when idle; otherwise detaches the current run with the plain stop
        /// message.
        /// </summary>
        public Task StopAsync()
        {
            Run current = run;
            return current == null ? Task.FromResult(0) : Detach(current, "Recepción detenida.");
        }
        private async Task Detach(Run current, string message)
        {
            // run is cleared before cancelling, so the loop's own cleanup sees it is no longer
            // current and skips its own Detach.
            run = null; current.Cancel.Cancel(); if (current.Exchange != null)
            { current.Exchange.Dispose(); current.Exchange = null; }
            if (banner != null)
            {
                SharingBanner activeBanner = banner; banner = null; activeBanner.Dispose();
            }
            // The page is reset only if the control has not been disposed.
            if (!IsDisposed)
            {
                id.Clear(); who.Text = ""; copy.Enabled = stop.Enabled = decisions.Enabled = decisions.Visible = false;
                openExchange.Visible = false; openExchange.Parent.Visible = false;
                openExchange.Text = "Intercambio";
                SetAvailability("Inactivo"); start.Enabled = true; preview.Enabled = true; status.Text = message;
            }
            // The delete uses a fresh Wire because StartAsync's finally disposes the run's Wire.
            // The call is limited to 1800 ms, and any failure is ignored, so stopping always
            // completes.
            if (!string.IsNullOrEmpty(current.Token))
                try { using (CancellationTokenSource timeout = new CancellationTokenSource(1800))
                    { using (Wire api = new Wire(current.Endpoint))
                    await api.Call("DELETE", "v1/receiver", null, current.Token, null, timeout.Token).ConfigureAwait(false); } }
                catch { }
        }
        /// <summary>
        /// Starts a stop without awaiting it. Detach's synchronous part (cancelling, disposing the
        /// banner, resetting the page) runs before base disposal, and the server delete continues
        /// afterwards.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && run != null) BeginStop(); base.Dispose(disposing); }

        private static string Required(Dictionary<string, object> obj, string key)
        {
            // A missing, empty or whitespace-only value fails the current run with an
            // incomplete-response error, which becomes part of the stop message.
            string value = Wire.Str(obj, key); if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("El servidor devolvió una respuesta incompleta."); return value;
        }
        private static string Display(string text)
        {
            // Removes control and format characters, such as line breaks and bidirectional
            // overrides, and keeps at most 160 characters, so server text shown in labels cannot
            // break lines or reorder what the user reads.
            return new string(text.Where(c => !char.IsControl(c) &&
                char.GetUnicodeCategory(c) != UnicodeCategory.Format).Take(160).ToArray());
        }
    }
}

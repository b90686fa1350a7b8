/*
 * Shows the account's device logins and remote sessions, fetched from two GET endpoints. It
 * refreshes them every 8 seconds and on demand, and deletes one selected entry with a DELETE call
 * after the user confirms. RefreshData and CloseSelected share the busy flag, so only one load or
 * delete runs at a time and the buttons stay disabled meanwhile. Both rebuild the two lists
 * through LoadRows, and any exception goes to NoData, which blanks both lists. Each row's Tag
 * holds the full id used for deleting and reselecting. The closing flag and the lifetime token
 * keep work that finishes after the form closes from touching its controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BridaRel
{
    /// <summary>Equipos y sesiones autorizados por el servidor para esta cuenta.</summary>
    internal sealed class AccountUsageDialog : Form
    {
        private readonly Wire api;
        private readonly string token;
        /// <summary>
        /// Id of this computer's own login: its row is marked "Este equipo" and can never be
        /// revoked from this dialog.
        /// </summary>
        private readonly string ownId;
        private readonly Func<string, string, string> sessionCaption;
        /// <summary>
        /// Cancelled on FormClosed and in Dispose; its token is passed to every api.Call made here.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Ticks on the UI thread every 8 seconds once Shown starts it; a tick that arrives while
        /// busy is dropped by RefreshData's guard, not queued.
        /// </summary>
        private readonly System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer { Interval = 8000 };
        /// <summary>
        /// The denominators 5 and 3 are fixed text; LoadRows and NoData keep the same suffixes.
        /// </summary>
        private readonly Label devicesCount = Ui.Label("— / 5");
        private readonly Label sessionsCount = Ui.Label("— / 3");
        private readonly Label emptyDevices = Ui.Muted("Consultando equipos…");
        private readonly Label emptySessions = Ui.Muted("Consultando conexiones…");
        private readonly Label feedback = Ui.Muted("");
        private readonly ListView devices = MakeList("AccountDeviceList");
        private readonly ListView sessions = MakeList("AccountSessionList");
        private readonly Button revoke = Ui.Button("Cerrar acceso de este equipo");
        private readonly Button release = Ui.Button("Cerrar conexión seleccionada");
        private readonly Button reload = Ui.Button("Actualizar");
        /// <summary>
        /// True while a load or delete is in progress; Buttons then disables all three buttons.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set once the form closes and checked after every await, so late results never write to
        /// disposed controls.
        /// </summary>
        private bool closing;

        public AccountUsageDialog(Wire api, string token, string ownId, Func<string, string, string> sessionCaption = null)
        {
            this.api = api;
            this.token = token;
            this.ownId = ownId;
            this.sessionCaption = sessionCaption ?? ((id, receiverCode) => receiverCode);
            Text = "Galnelix · Mi cuenta";
            Name = "AccountUsage";
            Font = new System.Drawing.Font("Segoe UI", 10f);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Ui.Canvas;
            ClientSize = new System.Drawing.Size(710, 565);
            MinimumSize = new System.Drawing.Size(500, 480);
            StartPosition = FormStartPosition.CenterParent;

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, Padding = new Padding(20, 14, 20, 12),
                ColumnCount = 1, RowCount = 4
            };
            // The header and feedback rows size to content, and the two list sections split the
            // remaining height equally.
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Controls.Add(layout);

            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, RowCount = 1,
                Margin = new Padding(0, 0, 0, 8)
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.Controls.Add(Ui.Title("Mi cuenta"), 0, 0);
            reload.Anchor = AnchorStyles.Right;
            reload.Margin = Padding.Empty;
            header.Controls.Add(reload, 1, 0);
            layout.Controls.Add(header, 0, 0);

            devices.Columns.Add("Nombre del equipo");
            devices.Columns.Add("ID de acceso");
            devices.Columns.Add("Ubicación");
            sessions.Columns.Add("Equipo receptor");
            sessions.Columns.Add("Desde el equipo");
            sessions.Columns.Add("ID de conexión");
            FitColumns(devices, 45, 28);
            FitColumns(sessions, 34, 40);
            layout.Controls.Add(Section("Equipos conectados", devicesCount, devices, emptyDevices, revoke), 0, 1);
            layout.Controls.Add(Section("Conexiones activas", sessionsCount, sessions, emptySessions, release), 0, 2);
            feedback.Dock = DockStyle.Fill;
            feedback.Margin = new Padding(0, 2, 0, 0);
            layout.Controls.Add(feedback, 0, 3);
            revoke.Name = "RevokeAccountDevice";
            release.Name = "ReleaseAccountSession";
            reload.Name = "RefreshAccount";

            devices.SelectedIndexChanged += (s, e) => Buttons();
            sessions.SelectedIndexChanged += (s, e) => Buttons();
            reload.Click += async (s, e) => await RefreshData();
            revoke.Click += async (s, e) => await CloseSelected(true);
            release.Click += async (s, e) => await CloseSelected(false);
            refresh.Tick += async (s, e) => await RefreshData();
            // Loads immediately on Shown rather than waiting for the first 8-second tick.
            Shown += async (s, e) => { refresh.Start(); await RefreshData(); };
            FormClosed += (s, e) => { closing = true; refresh.Stop(); lifetime.Cancel(); };
            // Both lists start empty, so this leaves revoke and release disabled until data
            // arrives and a row is picked.
            Buttons();
        }

        /// <summary>
        /// Lists start hidden; the overlaid empty label shows until a load finds rows.
        /// </summary>
        private static ListView MakeList(string name)
        {
            return new ListView
            {
                Name = name, View = View.Details, Dock = DockStyle.Fill,
                FullRowSelect = true, MultiSelect = false, HideSelection = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = BorderStyle.None,
                BackColor = System.Drawing.Color.White, ForeColor = Ui.Ink,
                Margin = Padding.Empty, Visible = false
            };
        }

        /// <summary>
        /// Recomputes widths on every client resize and expects exactly three columns, so the
        /// columns must be added before it fires. The scrollbar width and 2 pixels are reserved,
        /// and Math.Max keeps the width at zero when the list collapses.
        /// </summary>
        private static void FitColumns(ListView list, int firstPercent, int secondPercent)
        {
            list.ClientSizeChanged += (_, __) =>
            {
                var width = Math.Max(0, list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
                var first = width * firstPercent / 100; var second = width * secondPercent / 100;
                // The last column takes the remainder so integer rounding leaves no gap. With width =
                // 500 and 45/28, the columns are 225, 140 and 135.
                list.Columns[0].Width = first; list.Columns[1].Width = second; list.Columns[2].Width = width - first - second;
            };
        }

        /// <summary>
        /// Builds a card with a title and count row, a list area and an action row. The list and
        /// its empty label share one holder panel, with the label on top, and LoadRows toggles
        /// which one is visible.
        /// </summary>
        private static Control Section(string title, Label count, ListView list, Label empty, Button action)
        {
            var card = Ui.Card();
            card.Dock = DockStyle.Fill; card.Padding = new Padding(14, 9, 14, 9);
            card.Margin = new Padding(0, 0, 0, 10);
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, BackColor = System.Drawing.Color.White
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            card.Controls.Add(panel);
            var label = Ui.Label(title, true); label.Margin = new Padding(0, 0, 8, 6);
            panel.Controls.Add(label, 0, 0);
            count.ForeColor = Ui.Accent; count.Margin = new Padding(0, 0, 0, 6);
            count.Anchor = AnchorStyles.Right;
            panel.Controls.Add(count, 1, 0);
            var holder = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 4) };
            empty.Dock = DockStyle.Fill; empty.AutoSize = false; empty.MaximumSize = System.Drawing.Size.Empty;
            empty.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            holder.Controls.Add(list); holder.Controls.Add(empty); empty.BringToFront();
            panel.Controls.Add(holder, 0, 1);
            panel.SetColumnSpan(holder, 2);
            action.Margin = Padding.Empty; action.Anchor = AnchorStyles.Left;
            panel.Controls.Add(action, 0, 2);
            panel.SetColumnSpan(action, 2);
            return card;
        }

        /// <summary>
        /// Returns null unless exactly one row is selected.
        /// </summary>
        private static ListViewItem Selected(ListView list)
        {
            return list.SelectedItems.Count == 1 ? list.SelectedItems[0] : null;
        }

        private static string Display(string value)
        {
            return new string((value ?? "").Where(c => !char.IsControl(c)
                && char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format).Take(128).ToArray());
        }

        /// <summary>
        /// Returns the first 8 characters, or the whole id if it is shorter; id must not be null.
        /// </summary>
        private static string ShortId(string id)
        {
            return id.Substring(0, Math.Min(id.Length, 8));
        }

        /// <summary>
        /// Revoke needs a selected device row that is not this computer's, and release needs any
        /// selected session row.
        /// </summary>
        private void Buttons()
        {
            var selected = Selected(devices);
            revoke.Enabled = !busy && selected != null && (string)selected.Tag != ownId;
            release.Enabled = !busy && Selected(sessions) != null;
            reload.Enabled = !busy;
        }

        /// <summary>
        /// Keeps the selection across a refresh by remembering the selected row's Tag and
        /// reselecting the new row with the same id. If that id is gone, nothing ends up selected.
        /// EndUpdate runs even if adding throws.
        /// </summary>
        private static void SetRows(ListView list, List<ListViewItem> rows)
        {
            var selected = Selected(list); string id = selected == null ? null : (string)selected.Tag;
            list.BeginUpdate();
            try
            {
                list.Items.Clear();
                foreach (var row in rows) { list.Items.Add(row); if (id == (string)row.Tag) row.Selected = true; }
            }
            finally { list.EndUpdate(); }
        }

        private async Task LoadRows()
        {
            // Both requests start before either is awaited, so they run concurrently; if either
            // fails, WhenAll throws before any control changes.
            var loginsTask = api.Call("GET", "v1/device-logins", null, token, null, lifetime.Token);
            var sessionsTask = api.Call("GET", "v1/remote-sessions", null, token, null, lifetime.Token);
            await Task.WhenAll(loginsTask, sessionsTask);
            // The form may have closed during the await, so nothing is written back.
            if (closing || IsDisposed) return;
            var rows = new List<ListViewItem>();
            foreach (var row in Wire.Rows(loginsTask.Result, "deviceLogins"))
            {
                // The full id goes into Tag for deletion and reselection; only the 8-character
                // prefix is displayed.
                var id = OperatorPage.SafeId(Wire.Str(row, "id"));
                rows.Add(new ListViewItem(new[]
                {
                    Display(Wire.Str(row, "deviceName")), ShortId(id), id == ownId ? "Este equipo" : ""
                }) { Tag = id });
            }
            var sessionRows = new List<ListViewItem>();
            foreach (var row in Wire.Rows(sessionsTask.Result, "remoteSessions"))
            {
                var id = OperatorPage.SafeId(Wire.Str(row, "sessionId"));
                // The raw receiver id is kept in the item's Name so RefreshNames can rebuild the
                // caption later.
                var receiver = Wire.Str(row, "receiverId");
                sessionRows.Add(new ListViewItem(new[]
                {
                    Display(sessionCaption(id, receiver)), Display(Wire.Str(row, "deviceName")), ShortId(id)
                }) { Name = receiver, Tag = id });
            }
            // Both lists are replaced together, only after both row sets are built.
            SetRows(devices, rows); SetRows(sessions, sessionRows);
            devicesCount.Text = rows.Count + " / 5";
            sessionsCount.Text = sessionRows.Count + " / 3";
            devices.Visible = rows.Count > 0; emptyDevices.Visible = rows.Count == 0;
            sessions.Visible = sessionRows.Count > 0; emptySessions.Visible = sessionRows.Count == 0;
            // Replaces the initial "Consultando…" text so a later empty result reads as empty, not
            // loading.
            emptyDevices.Text = "No hay equipos conectados.";
            emptySessions.Text = "No hay conexiones activas.";
        }

        /// <summary>
        /// Recomputes each session row's caption from its Tag and Name without reloading, for when
        /// sessionCaption's source has changed.
        /// </summary>
        internal void RefreshNames()
        {
            foreach (ListViewItem row in sessions.Items)
                row.Text = Display(sessionCaption((string)row.Tag, row.Name));
        }

        /// <summary>
        /// Previously loaded rows are discarded rather than kept stale; counts return to the "—"
        /// placeholder and the error description goes to the feedback line.
        /// </summary>
        private void NoData(Exception ex)
        {
            if (closing || IsDisposed) return;
            devices.Items.Clear(); sessions.Items.Clear();
            devicesCount.Text = "— / 5"; sessionsCount.Text = "— / 3";
            emptyDevices.Text = "Equipos sin datos."; emptySessions.Text = "Conexiones sin datos.";
            devices.Visible = sessions.Visible = false;
            emptyDevices.Visible = emptySessions.Visible = true;
            feedback.Text = OperatorPage.Describe(ex);
        }

        /// <summary>
        /// Returns at once if busy or closing, so overlapping timer ticks and clicks are skipped,
        /// not queued.
        /// </summary>
        private async Task RefreshData()
        {
            if (busy || closing) return;
            busy = true; Buttons();
            try
            {
                await LoadRows();
                // The hint replaces any earlier error or success message after each good load.
                if (!closing && !IsDisposed) feedback.Text = "Para salir en este PC usa «Cerrar sesión».";
            }
            catch (Exception ex) { NoData(ex); }
            finally { busy = false; if (!closing && !IsDisposed) Buttons(); }
        }

        /// <summary>
        /// Handles device logins when device is true and remote sessions otherwise; the selection
        /// is read before the busy check.
        /// </summary>
        private async Task CloseSelected(bool device)
        {
            var list = device ? devices : sessions;
            var selected = Selected(list); if (busy || closing || selected == null) return;
            var id = (string)selected.Tag;
            // Repeats the rule from Buttons so this computer's own login is not deleted through
            // this path.
            if (device && id == ownId) return;
            busy = true; Buttons();
            try
            {
                // Uses the first column as the name; for sessions, the second column names the
                // computer the connection comes from.
                var text =
                    device ?
                        "¿Cerrar el acceso de " + selected.Text + " (" + ShortId(id) + ") y sus conexiones activas?" :
                        "¿Cerrar la conexión a " + selected.Text + " desde " + selected.SubItems[1].Text + "?";
                // No is the default button; declining, or the form closing during the modal box,
                // returns inside try so finally still clears busy.
                if (MessageBox.Show(this, text, "Mi cuenta",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes || closing) return;
                // Deletes by the full id, then reloads both lists, since the confirmation says
                // revoking a device also closes its connections.
                await api.Call("DELETE", (device ? "v1/device-logins/" : "v1/remote-sessions/") + id,
                    null, token, null, lifetime.Token);
                await LoadRows();
                if (!closing && !IsDisposed) feedback.Text = device ? "Acceso cerrado." : "Conexión cerrada.";
            }
            catch (Exception ex)
            {
                // A failed delete or reload blanks both lists and shows the error.
                NoData(ex);
            }
            finally { busy = false; if (!closing && !IsDisposed) Buttons(); }
        }

        /// <summary>
        /// The IsDisposed guard makes this block run only once. The token source is cancelled
        /// before it is disposed, because cancelling a disposed source throws, and it may already
        /// have been cancelled on FormClosed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !IsDisposed)
            {
                closing = true; refresh.Dispose(); lifetime.Cancel(); lifetime.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

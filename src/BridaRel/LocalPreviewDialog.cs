/*
 * Shows a resizable window with a still capture of one local monitor, chosen from a drop-down, and
 * a status line under it. The constructor builds the layout and wires the first showing, the
 * refresh button and a committed monitor choice to the same capture routine. Each capture runs off
 * the UI thread through the desktop service, and only the newest request may replace the picture,
 * refill the monitor list and set the status. Closing the window cancels pending captures and
 * releases the current image and the cancellation source.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BridaRel {
  internal sealed class LocalPreviewDialog : Form {
    readonly IReceiverDesktop desktop;
    readonly ComboBox monitor = new ComboBox { Name = "PreviewMonitor", AccessibleName = "Monitor", DropDownStyle = ComboBoxStyle.DropDownList, Width = 185 };
    readonly PictureBox view = new PictureBox { Name = "PreviewImage", SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill, BackColor = Ui.Ink };
    readonly Label status = Ui.Muted("Preparando la vista local…");
    /// <summary>
    /// Shared by every capture and cancelled on close, so running captures stop and late results
    /// are dropped.
    /// </summary>
    readonly CancellationTokenSource cancel = new CancellationTokenSource();
    /// <summary>
    /// Counts capture requests; a finished capture applies its result only if no newer request
    /// started meanwhile.
    /// </summary>
    int revision;

    internal LocalPreviewDialog(IReceiverDesktop desktop)
    {
      this.desktop = desktop;
      Text = "Galnelix · Mis monitores"; Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi;BackColor = Ui.Canvas;ClientSize = new Size(760, 505); MinimumSize = new Size(480, 335); StartPosition = FormStartPosition.CenterParent;
      TableLayoutPanel root = new TableLayoutPanel { ColumnCount = 1, RowCount = 3, Dock = DockStyle.Fill, Padding = new Padding(18, 12, 18, 12) };
      root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      Controls.Add(root);
      root.Controls.Add(Ui.Title("Mis monitores"), 0, 0);
      Panel card = Ui.Card(); card.Dock = DockStyle.Fill; card.Padding = new Padding(12); card.Margin = new Padding(0, 6, 0, 6); root.Controls.Add(card, 0, 1);
      TableLayoutPanel inner = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, ColumnCount = 1, RowCount = 2 };
      inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); inner.RowStyles.Add(new RowStyle(SizeType.AutoSize)); inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      card.Controls.Add(inner);
      TableLayoutPanel controls = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 0, 0, 10), ColumnCount = 3, RowCount = 1 };
      controls.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); controls.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      Label monitorCaption = Ui.Label("Monitor", false); monitorCaption.Anchor = AnchorStyles.Left; monitorCaption.Margin = new Padding(0, 0, 8, 0); controls.Controls.Add(monitorCaption, 0, 0);
      monitor.Anchor = AnchorStyles.Left | AnchorStyles.Right; monitor.Margin = new Padding(0, 0, 12, 0); monitor.ForeColor = Ui.Ink;controls.Controls.Add(monitor, 1, 0);
      var refresh = Ui.Button("Actualizar imagen"); refresh.Anchor = AnchorStyles.Right; refresh.Margin = Padding.Empty; controls.Controls.Add(refresh, 2, 0);
      inner.Controls.Add(controls, 0, 0);
      view.Margin = Padding.Empty; inner.Controls.Add(view, 0, 1);
      status.Dock = DockStyle.Fill; status.Margin = new Padding(0, 2, 0, 0); root.Controls.Add(status, 0, 2);
      // Captures from these triggers may overlap; the revision check decides which result is
      // shown.
      monitor.SelectionChangeCommitted += async (ignored, args) => await CapturePreview();
      refresh.Click += async (ignored, args) => await CapturePreview();
      Shown += async (ignored, args) => await CapturePreview();
      // The picture box does not dispose its image, so the last bitmap is released here;
      // cancelling first lets running captures see the token set.
      FormClosed += (ignored, args) => { cancel.Cancel(); if (view.Image != null) { view.Image.Dispose(); view.Image = null; } cancel.Dispose(); };
    }

    async Task CapturePreview()
    {
      // Before the first result the list is empty and SelectedIndex is -1, so the request falls
      // back to monitor 0. Example: two quick refresh clicks give revisions 1 and 2, and the
      // result of revision 1 is discarded.
      int number = Math.Max(0, monitor.SelectedIndex), current = ++revision;
      CancellationToken token = cancel.Token;
      try {
        ReceiverFrame frame = await Task.Run(() => desktop.Capture(number, token), token);
        if (token.IsCancellationRequested || current != revision) return;
        Bitmap image = DesktopWindow.DecodeJpeg(frame.Jpeg);
        // The new image is set before the old one is disposed, so the control never holds a
        // disposed bitmap.
        Image old = view.Image; view.Image = image; if (old != null) old.Dispose();
        // The list is rebuilt only when the monitor names differ from the current items.
        if (!frame.Monitors.SequenceEqual(monitor.Items.Cast<string>())) { monitor.Items.Clear(); monitor.Items.AddRange(frame.Monitors); }
        // Follows the index reported with the frame rather than the one requested.
        monitor.SelectedIndex = frame.MonitorIndex;
        status.Text = "Captura local · Solo tú ves esta imagen.";
      } catch (OperationCanceledException) {}
      catch (Exception exception) {
        // Errors from a stale or cancelled capture are ignored so they cannot clear a newer
        // picture.
        if (token.IsCancellationRequested || current != revision) return;
        if (view.Image != null) { view.Image.Dispose(); view.Image = null; }
        // These two exception types carry messages shown to the user as they are; any other
        // failure gets a generic message.
        status.Text = exception is InvalidOperationException || exception is IOException ? exception.Message : "Windows no pudo obtener la imagen de este monitor.";
      }
    }
  }
}

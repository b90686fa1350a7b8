using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace BridaRel
{
    /// <summary>The signed-in account's recent devices: name them, or choose one to assist.</summary>
    internal sealed class RecentDevicesPanel : UserControl
    {
        public event Action<RecentDevice> UseDevice;
        public event Action DeviceNamesChanged;
        private string server, account;
        private List<RecentDevice> devices = new List<RecentDevice>();
        private readonly ListView list = new ListView {
            Name = "RecentDeviceList", View = View.Details, Dock = DockStyle.Fill, FullRowSelect = true,
            MultiSelect = false, HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable
        };
        private readonly Label empty = Ui.Muted("");
        private readonly TextBox name = Ui.Box(false);
        private readonly Button rename = Ui.Button("Guardar nombre");
        private readonly Button use = Ui.Button("Asistir a este equipo");

        public RecentDevicesPanel()
        {
            BackColor = Ui.Canvas;
            list.Columns.Add("Equipo", 220); list.Columns.Add("ID", 150); list.Columns.Add("Último uso", 150);
            empty.Name = "RecentDevicesEmpty"; empty.Dock = DockStyle.Top;
            name.Name = "RecentDeviceName"; name.AccessibleName = "Nombre del equipo"; name.MaxLength = 60; name.Width = 220;
            rename.Name = "RenameRecentDevice"; use.Name = "UseRecentDevice"; Ui.Primary(use);
            FlowLayoutPanel actions = Ui.Row(); actions.Dock = DockStyle.Bottom;
            actions.Controls.Add(use); actions.Controls.Add(name); actions.Controls.Add(rename);
            Controls.Add(list); Controls.Add(empty); Controls.Add(actions);
            list.SelectedIndexChanged += delegate { RecentDevice selected = Selected(); name.Text = selected == null ? "" : selected.Name; Buttons(); };
            list.DoubleClick += delegate { Use(); };
            use.Click += delegate { Use(); };
            rename.Click += delegate { Rename(); };
            Buttons();
        }

        private RecentDevice Selected() { return list.SelectedItems.Count == 1 ? (RecentDevice)list.SelectedItems[0].Tag : null; }

        private void Buttons()
        {
            use.Enabled = rename.Enabled = name.Enabled = Selected() != null;
            if (!name.Enabled) name.Clear();
        }

        /// <summary>SetAccount(null, null) empties the list.</summary>
        public void SetAccount(string server, string account)
        {
            this.server = server; this.account = account;
            RefreshDevices();
        }

        public void RefreshDevices()
        {
            RecentDevice current = Selected();
            string keep = current == null ? null : current.StableId;
            try { devices = server == null ? new List<RecentDevice>() : RecentDevices.List(server, account); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException)
            { devices = new List<RecentDevice>(); empty.Text = "No se pudo leer el historial de equipos de este PC."; ShowRows(keep); return; }
            empty.Text = devices.Count == 0 ? "Aún no hay equipos recientes. Aparecerán aquí tras una conexión aceptada." : "Elige un equipo para asistirlo o ponle un nombre para tenerlo entre tus favoritos.";
            ShowRows(keep);
        }

        private void ShowRows(string keep)
        {
            list.BeginUpdate();
            list.Items.Clear();
            foreach (RecentDevice device in devices)
            {
                ListViewItem row = new ListViewItem(new[] { device.Caption, device.TemporaryId,
                    device.LastUsed.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) }) { Tag = device };
                list.Items.Add(row);
                if (device.StableId == keep) row.Selected = true;
            }
            list.EndUpdate();
            list.Visible = devices.Count > 0;
            Buttons();
        }

        /// <summary>By stable id when one is given, else by the temporary code.</summary>
        public RecentDevice FindDevice(string stableId, string receiverCode)
        {
            return string.IsNullOrEmpty(stableId) ? devices.FirstOrDefault(d => d.TemporaryId == receiverCode)
                : devices.FirstOrDefault(d => d.StableId == stableId);
        }

        private void Use()
        {
            RecentDevice selected = Selected();
            if (selected != null && UseDevice != null) UseDevice(selected);
        }

        /// <summary>An empty name clears it, and the device goes back to its temporary code.</summary>
        private void Rename()
        {
            RecentDevice selected = Selected();
            if (selected == null) return;
            string text = new string(name.Text.Where(c => !char.IsControl(c)).ToArray()).Trim();
            try { RecentDevices.Rename(server, account, selected.StableId, text); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException)
            { empty.Text = "Windows no pudo guardar el nombre de este equipo."; return; }
            RefreshDevices();
            if (DeviceNamesChanged != null) DeviceNamesChanged();
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BridaRel
{
    /// <summary>A receiver that this account reached before, found again by its stable id.</summary>
    internal sealed class RecentDevice
    {
        public string Server, Account, StableId, TemporaryId, Name = "";
        public DateTime LastUsed;
        public string Caption { get { return string.IsNullOrEmpty(Name) ? TemporaryId : Name; } }
    }

    /// <summary>
    /// The per-user history of recent devices, per server and account, in one file protected for
    /// the current Windows user like the receiver key beside it.
    /// </summary>
    internal static class RecentDevices
    {
        static string FilePath()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnelixBusiness");
            Directory.CreateDirectory(root);
            return Path.Combine(root, "recent-devices.bin");
        }

        static List<RecentDevice> Load()
        {
            string path = FilePath();
            if (!File.Exists(path)) return new List<RecentDevice>();
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            try { return new JavaScriptSerializer().Deserialize<List<RecentDevice>>(Encoding.UTF8.GetString(plain)) ?? new List<RecentDevice>(); }
            // A content that is not a device list is an unreadable history, which its callers handle as an IOException.
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidCastException || ex is FormatException) { throw new IOException("El historial de equipos no es válido.", ex); }
        }

        static void Save(List<RecentDevice> devices)
        {
            string path = FilePath(), partial = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            byte[] plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(devices));
            File.WriteAllBytes(partial, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
            // The full file is written first and then put in place, so a failed write never leaves
            // half a history.
            if (File.Exists(path)) File.Replace(partial, path, null); else File.Move(partial, path);
        }

        /// <summary>Named devices (favourites) first, then the most recently used.</summary>
        internal static List<RecentDevice> List(string server, string account)
        {
            return Load().Where(d => d.Server == server && d.Account == account)
                .OrderBy(d => string.IsNullOrEmpty(d.Name)).ThenByDescending(d => d.LastUsed).ToList();
        }

        internal static void Record(string server, string account, string stableId, string receiverId)
        {
            List<RecentDevice> devices = Load();
            RecentDevice device = devices.FirstOrDefault(d => d.Server == server && d.Account == account && d.StableId == stableId);
            if (device == null) devices.Add(device = new RecentDevice { Server = server, Account = account, StableId = stableId });
            device.TemporaryId = receiverId; device.LastUsed = DateTime.UtcNow;
            Save(devices);
        }

        internal static void Rename(string server, string account, string stableId, string name)
        {
            List<RecentDevice> devices = Load();
            RecentDevice device = devices.FirstOrDefault(d => d.Server == server && d.Account == account && d.StableId == stableId);
            if (device == null) return;
            device.Name = name; Save(devices);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GalnelixBusiness;

namespace BridaRel
{
    /// <summary>The program's connection to the service: JSON calls through ApiTransport.</summary>
    internal sealed class Wire : IDisposable
    {
        private readonly ApiTransport transport;

        public Wire(string endpoint) { transport = new ApiTransport(endpoint); }

        public Task<Dictionary<string, object>> Call(string method, string path, object payload, string token,
            string idempotencyKey = null, CancellationToken cancel = default(CancellationToken))
        {
            return transport.SendAsync(new HttpMethod(method), path, payload, token, idempotencyKey, cancel);
        }

        public static string Str(Dictionary<string, object> row, string key)
        {
            object value;
            return row != null && row.TryGetValue(key, out value) ? value as string : null;
        }

        public static IEnumerable<Dictionary<string, object>> Rows(Dictionary<string, object> row, string key)
        {
            object value;
            if (row == null || !row.TryGetValue(key, out value) || !(value is object[])) return Enumerable.Empty<Dictionary<string, object>>();
            return ((object[])value).OfType<Dictionary<string, object>>();
        }

        public static bool Flag(Dictionary<string, object> row, string key)
        {
            object value;
            return row != null && row.TryGetValue(key, out value) && value is bool && (bool)value;
        }

        /// <summary>This installation's id, kept beside receiver-key.bin.</summary>
        public static string Installation()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnelixBusiness");
            return InstallationIdentity.LoadOrCreate(Path.Combine(root, "installation-id.bin"));
        }

        public void Dispose() { transport.Dispose(); }
    }
}

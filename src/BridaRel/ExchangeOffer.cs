/*
 * Checks a peer's exchange offer of a file, text or image and then checks the content sent for it.
 * The constructor rejects bad ids, kinds, sizes and names, and stores the id in canonical
 * lowercase hyphenated form. Parse builds an offer from a decoded message row. ReadContent
 * re-parses the response, requires it to match this offer exactly, and only then decodes its
 * base64 data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BridaRel {
    internal sealed class ExchangeOffer {
        internal const int FileLimit = 1048576, TextLimit = 32768;
        internal readonly string Id, Kind, Name;
        internal readonly int Size;
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        internal ExchangeOffer(string id, string kind, string name, int size) {
            Guid parsed;
            // Text may be at most 32768 bytes and other kinds at most 1048576. Text and image
            // offers must be non-empty and carry an empty name, while a file may be zero bytes.
            if (!Guid.TryParseExact(id, "D", out parsed) || kind != "file" && kind != "text" && kind != "image" || size < 0 || size > (kind == "text" ? TextLimit : FileLimit) || (kind != "file" && (size == 0 || name != "")) || (kind == "file" && !ValidName(name))) throw new InvalidDataException("El envío tiene un nombre, un tipo o un tamaño no admitido.");
            Id = parsed.ToString("D"); Kind = kind; Name = name; Size = size;
        }
        private static bool ValidName(string name) {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 120 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Any(c => char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format) || name.EndsWith(".") || name.EndsWith(" ")) return false;
            // Only the part before the first dot is tested, so names like "con.txt" or "COM1 .log"
            // are rejected.
            string baseName = name.Split('.')[0].TrimEnd();
            return !Regex.IsMatch(baseName, @"\A(CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM[0-9¹²³]|LPT[0-9¹²³])\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        internal static ExchangeOffer Parse(Dictionary<string, object> row) {
            object size;
            // The size must be a boxed int, so a long or double value fails here.
            if (!row.TryGetValue("size", out size) || !(size is int)) throw new InvalidDataException("Falta el tamaño del envío.");
            return new ExchangeOffer(Wire.Str(row, "id"), Wire.Str(row, "kind"), Wire.Str(row, "name"), (int)size);
        }
        internal byte[] ReadContent(Dictionary<string, object> response) {
            ExchangeOffer offered = Parse(response);
            object raw;
            // Unpadded length is rejected, for example Size 5 gives 4 * ((5 + 2) / 3) = 8
            // characters.
            if (offered.Id != Id || offered.Name != Name || offered.Kind != Kind || offered.Size != Size || !response.TryGetValue("data", out raw) || !(raw is string) || ((string)raw).Length != 4 * ((Size + 2) / 3)) throw new InvalidDataException("El contenido recibido no coincide con el envío seleccionado.");
            byte[] content = Convert.FromBase64String((string)raw);
            // Utf8 throws on invalid byte sequences, so malformed text raises a decoding exception
            // rather than InvalidDataException.
            if (content.Length != Size || (Kind == "text" && Utf8.GetString(content).Contains("\0"))) throw new InvalidDataException("El contenido recibido no es válido.");
            return content;
        }
    }
}

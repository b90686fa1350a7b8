/*
 * Loads or creates this installation's GUID, stored at path encrypted with DPAPI for the current
 * Windows user. An existing file is decrypted and must hold a GUID, which is returned in "D" form.
 * Otherwise a new GUID is written, creating the folder first.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GalnelixBusiness
{
    public static class InstallationIdentity
    {
        public static string LoadOrCreate(string path)
        {
            if (File.Exists(path))
            {
                byte[] protectedValue = File.ReadAllBytes(path);
                // Decryption fails for a file protected under another user account, and content
                // that is not a GUID raises InvalidDataException.
                byte[] value = ProtectedData.Unprotect(protectedValue, null, DataProtectionScope.CurrentUser);
                Guid parsed;
                if (!Guid.TryParse(Encoding.UTF8.GetString(value), out parsed))
                    throw new InvalidDataException("La identidad de esta instalación no es válida.");
                return parsed.ToString("D");
            }

            string created = Guid.NewGuid().ToString("D");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(created), null, DataProtectionScope.CurrentUser));
            return created;
        }
    }

}

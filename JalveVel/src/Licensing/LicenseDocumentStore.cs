/*
 * Reads, writes and deletes the stored licence file, and reads install guids from older surety
 * files. TryGetStoredCredential supplies the raw JSON and signature pair. Load passes that pair
 * through VerifySignature, then deserializes the licence document and checks it against the
 * machine's identifiers. Save writes the pair only after the same signature check. Clear removes
 * the file.
 */
using JalveVel.Core;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;

namespace JalveVel.Licensing
{
    // The machine's serial-key licence: the server-signed LicenseJson and its Signature, stored in
    // PathResolver.LocalAppLicenseStorageERPro2024. A document counts only when its signature
    // verifies and enough of its bound identifiers match this machine (MachineIdentifiers).
    internal static class LicenseDocumentStore
    {
        /// <summary>
        /// On-disk shape of the licence file: one JSON object with a LicenseJson string and a
        /// Signature string.
        /// </summary>
        private sealed class StoredLicense
        {
            public string LicenseJson { get; set; }
            public string Signature { get; set; }
        }

        // The licence server's public signing key is not part of this code base, so no signature
        // verifies here: Save keeps nothing and Load finds no licence.
        private static bool VerifySignature(string licenseJson, string signature) => false;

        public static LicenseDocument Load()
        {
            // The signature is checked only when both stored strings are present and non-empty.
            if (!TryGetStoredCredential(out string licenseJson, out string signature) || !VerifySignature(licenseJson, signature))
                return null;
            try
            {
                // A document is kept only when enough identifiers match. For example, with
                // MinMatches 2, three matches return the document, but one match returns null.
                var document = JsonSerializer.Deserialize<LicenseDocument>(licenseJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                return document != null && MachineIdentifiers.CountMatches(document) >= document.MinMatches ? document : null;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Stored licence document is unreadable");
                return null;
            }
        }

        public static bool Save(string licenseJson, string signature)
        {
            // An empty document is refused before the signature is checked, so nothing is written.
            if (string.IsNullOrEmpty(licenseJson) || !VerifySignature(licenseJson, signature))
                return false;
            // CreateDirectory does nothing when the folder already exists; WriteAllText then
            // replaces any earlier licence file.
            Directory.CreateDirectory(PathResolver.LocalAppDataRoot);
            File.WriteAllText(PathResolver.LocalAppLicenseStorageERPro2024,
                JsonSerializer.Serialize(new StoredLicense { LicenseJson = licenseJson, Signature = signature }));
            return true;
        }

        public static void Clear()
        {
            // Deleting is skipped when no file exists, so Clear does not fail on a machine that
            // never stored a licence.
            if (File.Exists(PathResolver.LocalAppLicenseStorageERPro2024))
                File.Delete(PathResolver.LocalAppLicenseStorageERPro2024);
        }

        public static bool TryGetStoredCredential(out string licenseJson, out string signature)
        {
            // Both outputs are set to null first, so every return path leaves them defined. The
            // method returns true only when both are non-empty, and any read or parse error gives
            // false.
            licenseJson = signature = null;
            try
            {
                if (!File.Exists(PathResolver.LocalAppLicenseStorageERPro2024))
                    return false;
                var stored = JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(PathResolver.LocalAppLicenseStorageERPro2024));
                licenseJson = stored?.LicenseJson;
                signature = stored?.Signature;
                return !string.IsNullOrEmpty(licenseJson) && !string.IsNullOrEmpty(signature);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Stored licence is unreadable");
                return false;
            }
        }

        // Install guid of an older release's surety file (the newer first), or null.
        public static Guid? TryGetLegacyInstallGuid()
        {
            // The 2020 file is tried before the 13 file. The first parsable guid wins, and a
            // missing, unreadable or guid-less file falls through to the next one.
            foreach (string path in new[] { PathResolver.LocalAppSuretyStorageERPro2020, PathResolver.LocalAppSuretyStorageERPro13 })
            {
                try
                {
                    if (!File.Exists(path))
                        continue;
                    var root = XElement.Load(path);
                    // Matches an InstallGuid element anywhere in the tree, including the root,
                    // before any InstallGuid attribute; only the first value found is parsed.
                    string value = root.DescendantsAndSelf().Where(e => e.Name.LocalName == "InstallGuid").Select(e => e.Value)
                        .Concat(root.DescendantsAndSelf().Attributes("InstallGuid").Select(a => a.Value)).FirstOrDefault();
                    if (Guid.TryParse(value, out Guid guid))
                        return guid;
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Legacy surety file {Path} is unreadable", path);
                }
            }
            return null;
        }
    }
}

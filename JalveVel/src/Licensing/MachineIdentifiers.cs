using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Management;

namespace JalveVel.Licensing
{
    // Collects stable hardware identifiers for the licensing server. Only hashes of the raw identifiers
    // ever leave the machine.
    internal static class MachineIdentifiers
    {
        // Keeps every value found for each identifier type.
        public static List<ClientIdentifierDto> GetCurrent()
        {
            // Every matching adapter is included, so adding or removing a network adapter changes
            // the set of hashes sent.
            var list = new List<ClientIdentifierDto>();

            AddRange(list, "MACAddress", GetWmiValues(
                "SELECT MACAddress FROM Win32_NetworkAdapter WHERE AdapterTypeId IS NOT NULL AND AdapterTypeId = 0 AND MACAddress IS NOT NULL AND Name <> 'Packet Scheduler Miniport'",
                "MACAddress"));

            // Fixed-disk serial: the physical drive serial when readable, else the volume serial.
            var diskSerials = GetWmiValues("SELECT SerialNumber FROM Win32_PhysicalMedia WHERE SerialNumber IS NOT NULL", "SerialNumber");
            // Volume serials are used only when no physical-media serial was read at all; both
            // kinds are tagged DiskSerial.
            if (diskSerials.Count == 0)
                diskSerials = GetWmiValues("SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE VolumeSerialNumber IS NOT NULL", "VolumeSerialNumber");
            AddRange(list, "DiskSerial", diskSerials);

            AddRange(list, "ProcessorID", GetWmiValues("SELECT ProcessorId FROM Win32_Processor WHERE ProcessorId IS NOT NULL", "ProcessorId"));
            AddRange(list, "BIOSVersion", GetWmiValues("SELECT Version FROM Win32_BIOS WHERE Version IS NOT NULL", "Version"));

            return list;
        }

        // How many of the locally registered identifiers also appear in the bound set carried by a
        // license document.
        public static int CountMatches(LicenseDocument document)
        {
            if (document?.Identifiers == null)
                return 0;

            // Entries without a hash are skipped, and the set collapses duplicate document hashes.
            var documentHashes = new HashSet<string>(document.Identifiers.Where(i => i?.Hash != null).Select(i => i.Hash));
            // WMI is re-queried on each call. Each local entry counts on its own, so two local
            // entries with the same hash both match.
            return GetCurrent().Count(c => documentHashes.Contains(c.Hash));
        }

        private static void AddRange(List<ClientIdentifierDto> list, string type, List<string> values)
        {
            foreach (var value in values)
                list.Add(new ClientIdentifierDto { Type = type, Hash = HashIdentifier(value) });
        }

        // UTF-16 encoding, so that hashes agree with the server.
        internal static string HashIdentifier(string rawValue)
        {
            // SHA-256 gives 32 bytes, which Base64 renders as 44 characters. The value is hashed
            // exactly as given, so a caller must pass it already trimmed to match hashes from
            // GetWmiValues.
            return Convert.ToBase64String(SHA256.HashData(Encoding.Unicode.GetBytes(rawValue)));
        }

        private static List<string> GetWmiValues(string query, string fieldName)
        {
            var values = new List<string>();

            // A failed query yields an empty list, so that identifier type is simply absent from
            // the result.
            try
            {
                using var searcher = new ManagementObjectSearcher(query);
                using var collection = searcher.Get();

                foreach (ManagementBaseObject item in collection)
                {
                    try
                    {
                        // A null field throws here, and only that row is skipped.
                        var candidate = item[fieldName].ToString().Trim();
                        if (candidate.Length > 0 && !values.Contains(candidate))
                            values.Add(candidate);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return values;
        }
    }
}

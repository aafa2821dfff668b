/*
 * Gathers firmware entries and answers queries over them: a normalized version per device type,
 * split into a base number (major plus two-digit minor) and a branch (third segment), the matching
 * sequences for handsets and repeaters, and a base download URL. Versions pass through
 * NormalizeFirmware before they are split, so leading zeros are dropped and the minor is then
 * padded back to two digits. The static URL helpers split an absolute URL at the first slash after
 * its authority part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;

namespace IpPbx.LORVENIA.Provisioning.Zenranix
{
    class ZenranixFirmwareSet
    {
        public ZenranixFirmwareSet()
        {
            FirmwareEntries = new List<ZenranixFirmwareEntry>();
        }

        public ICollection<ZenranixFirmwareEntry> FirmwareEntries { get; internal set; }

        public static string NormalizeFirmware(string firmwareVersion)
        {
            if (string.IsNullOrEmpty(firmwareVersion))
                return string.Empty;
            // Each dot-separated segment is parsed as an integer and printed again, e.g.
            // "01.020.003" becomes "1.20.3"; an empty or non-numeric segment, as in "1..2", makes
            // Int32.Parse throw FormatException.
            IEnumerable<String> versionSegments = firmwareVersion.Split('.').Select(segment => Int32.Parse(segment).ToString());
            return String.Join(".", versionSegments);
        }

        public string GetVersion(string deviceTypeId)
        {
            // The match is exact and case-sensitive, and with duplicate type names the first entry
            // in the collection wins; an unknown type gives an empty string.
            ZenranixFirmwareEntry entry = this.FirmwareEntries.FirstOrDefault(x => x.DeviceTypeId.Equals(deviceTypeId));
            if (entry == null)
                return string.Empty;
            return NormalizeFirmware(entry.FirmwareVersion);
        }

        public string GetBaseVersion(string deviceTypeId)
        {
            // Trace: "1.20.3" gives "120" and "1.5.3" gives "105". An unknown type gives an empty
            // version, which splits into one segment, so the result is "0".
            string[] bitsOfVersion = GetVersion(deviceTypeId).Split('.');
            if (bitsOfVersion.Length != 3)
                return "0";
            return bitsOfVersion[0] + bitsOfVersion[1].PadLeft(2, '0');
        }

        public string GetBaseBranch(string deviceTypeId)
        {
            string[] bitsOfVersion = GetVersion(deviceTypeId).Split('.');
            if (bitsOfVersion.Length != 3)
                return "0";
            // E.g. "1.20.3" gives "3"; any version without exactly three segments gives "0".
            return bitsOfVersion[2];
        }

        public IEnumerable<string> GetDevices()
        {
            // The same prefix filter ("HS" or "R ") is used by GetHandsetVersions and
            // GetHandsetBranches, so the three sequences line up entry for entry in collection
            // order. They are evaluated lazily on each enumeration.
            return this.FirmwareEntries
                .Where(x => !string.IsNullOrEmpty(x.DeviceTypeId))
                .Where(x => x.DeviceTypeId.StartsWith("HS") || x.DeviceTypeId.StartsWith("R "))
                .Select(x => x.RtxFirmwareDeviceId);
        }

        /// <summary>
        /// Follows the same rule as GetBaseVersion, but on a version the caller has already
        /// normalized.
        /// </summary>
        public string GetHandsetVerionFromVersion(string version)
        {
            string[] bitsOfVersion = version.Split('.');
            if (bitsOfVersion.Length != 3)
                return "0";
            return bitsOfVersion[0] + bitsOfVersion[1].PadLeft(2, '0');
        }

        public IEnumerable<string> GetHandsetVersions()
        {
            return this.FirmwareEntries
                .Where(   x          => !string.IsNullOrEmpty(x.DeviceTypeId))
                .Where(   x          => x.DeviceTypeId.StartsWith("HS") || x.DeviceTypeId.StartsWith("R "))
                .Select(  x          => GetHandsetVerionFromVersion(NormalizeFirmware(x.FirmwareVersion)))
            ;
        }

        public string GetHandsetBranchFromVersion(string version)
        {
            string[] bitsOfVersion = version.Split('.');
            if (bitsOfVersion.Length != 3)
                return "0";
            return bitsOfVersion[2];
        }

        public IEnumerable<string> GetHandsetBranches()
        {
            return this.FirmwareEntries
                .Where(   x          => !string.IsNullOrEmpty(x.DeviceTypeId))
                .Where(   x          => x.DeviceTypeId.StartsWith("HS") || x.DeviceTypeId.StartsWith("R "))
                .Select(  x          => GetHandsetBranchFromVersion(NormalizeFirmware(x.FirmwareVersion)))
            ;
        }

        public string GetUrl()
        {
            ZenranixFirmwareEntry entry = this.FirmwareEntries.FirstOrDefault(x => !string.IsNullOrEmpty(x.FirmwareUrl));
            if (entry != null)
            {
                int pos = entry.FirmwareUrl.IndexOf("/" + entry.RtxDeviceId + "/");
                if (pos != -1)
                    return entry.FirmwareUrl.Substring(0, pos);
                else
                    return entry.FirmwareUrl;
            }
            return string.Empty;
        }

        static int FindStartPathPartInUrl(string url)
        {
            int protocolSeparator = url.IndexOf(":"); // usually: http://example.com/path or https://...
            if (protocolSeparator < 0 || protocolSeparator >= url.Length)
                return -1;
            
            int afterProtocol = url.IndexOf("//", protocolSeparator); // might be an url w/o protocol: //example.com/path
            // Gives -1 when the first "//" after the colon is not directly next to it.
            if (afterProtocol > (protocolSeparator + 1))
                return -1;
            
            return url.IndexOf("/", afterProtocol + 2); // path separator is at http://example.com/path -> after the authority part; [afterProtocolt + 2] -> start search after //
        }

        public static string GetPathFromUrl(string url)
        {
            int startPath = FindStartPathPartInUrl(url);
            // With the trace above, the path is "p/f"; a URL with no slash after its authority
            // gives an empty path.
            if (startPath < 0 || startPath >= url.Length)
                return string.Empty;

            return url.Substring(startPath + 1); // +1 -> deletes the leading / 
        }

        public static string GetBaseFromUrl(string url)
        {
            int startPath = FindStartPathPartInUrl(url);
            if (startPath < 0)
                return url;
            if (startPath >= url.Length)
                return string.Empty;
            
            return url.Substring(0, startPath);
        }

    }
}

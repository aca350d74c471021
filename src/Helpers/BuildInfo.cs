/*
 * Produces the version text for the main-form title. Version accepts the assembly informational
 * version only when it has the six-digits-dot-four-digits release shape and otherwise reports
 * "dev". For dev builds, DisplayText appends a build stamp from BuildDate. BuildDate prefers the
 * linker timestamp in the PE header of the running assembly and falls back to the file's last
 * write time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace DatabaseStructureCompare.Helpers
{
    /// <summary>
    /// Build/version stamp shown in the main-form title.
    /// Dev runs  -> read the PE linker timestamp (changes on every compile).
    /// Releases  -> AssemblyInformationalVersion holds the release version (YYMMDD.HHmm).
    /// </summary>
    internal static class BuildInfo
    {
        public static DateTime BuildDate
        {
            get
            {
                string path = Assembly.GetExecutingAssembly().Location;
                DateTime? linker = ReadLinkerTimestamp(path);
                if (linker != null)
                    return linker.Value;
                // DateTime.MinValue marks that no date could be found; DisplayText checks for it
                // and then leaves the build stamp out.
                try { return File.GetLastWriteTime(path); }
                catch { return DateTime.MinValue; }
            }
        }

        public static string Version
        {
            get
            {
                var attr = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(
                    Assembly.GetExecutingAssembly(), typeof(AssemblyInformationalVersionAttribute));
                string v = attr == null ? null : attr.InformationalVersion;
                return IsReleaseVersion(v) ? v : "dev";
            }
        }

        public static bool IsReleaseVersion(string v)
        {
            return v != null && Regex.IsMatch(v, @"^\d{6}\.\d{4}$");
        }

        public static string DisplayText
        {
            get
            {
                string v = Version;
                if (v == "dev")
                {
                    DateTime bd = BuildDate;
                    return bd == DateTime.MinValue
                        ? "เวอร์ชัน dev"
                        : string.Format(CultureInfo.InvariantCulture, "เวอร์ชัน dev (build {0:yyyy-MM-dd HH:mm})", bd);
                }
                return "เวอร์ชัน " + v + " · อัปเดตอัตโนมัติ";
            }
        }

        /// <summary>
        /// Read IMAGE_FILE_HEADER.TimeDateStamp via the PE header chain.
        /// Returns only if it is a plausible real date (rejects corrupt/future/1900s timestamps).
        /// </summary>
        private static DateTime? ReadLinkerTimestamp(string path)
        {
            try
            {
                var buffer = new byte[2048];
                int read;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    read = fs.Read(buffer, 0, buffer.Length);
                if (read < 512)
                    return null;

                // Offset 60 of the DOS header holds the file offset of the PE signature; the 2048
                // bytes read must reach past it to the stamp, or null is returned.
                int peOffset = BitConverter.ToInt32(buffer, 60);
                if (peOffset <= 0 || peOffset + 8 + 4 > read)
                    return null;

                // The stamp sits 8 bytes after the signature start: 4 bytes of signature, then
                // Machine and NumberOfSections at 2 bytes each. It counts seconds since the Unix
                // epoch in UTC.
                uint raw = BitConverter.ToUInt32(buffer, peOffset + 8);
                DateTime utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(raw);
                DateTime local = utc.ToLocalTime();

                // Times before 2020 or more than a day ahead are rejected, which sends BuildDate
                // to the file time instead.
                if (local < new DateTime(2020, 1, 1) || local > DateTime.Now.AddDays(1))
                    return null;
                return local;
            }
            catch
            {
                return null;
            }
        }
    }
}

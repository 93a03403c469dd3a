using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Diagnostic_Tool
{
    /// <summary>
    /// A recorded data archive (JSON): set 0 is the header with one row per recorded parameter,
    /// each later set is one reading; vehicleInfo holds groups of vehicle/ECU facts.
    /// </summary>
    public class DataStoredArchive
    {
        public List<List<Dictionary<string, string>>> dataArchiveSets = new List<List<Dictionary<string, string>>>();

        public Dictionary<string, Dictionary<string, string>> vehicleInfo = new Dictionary<string, Dictionary<string, string>>();
    }

    /// <summary>
    /// Archive file helpers.
    /// </summary>
    public static class DataArchiveScreenManager
    {
        /// <summary>File names of archives are their start time.</summary>
        public const string ArchiveFileNameFormat = "yyyy-MM-dd_HH-mm-ss";

        /// <summary>
        /// Turns an archive file name (start time, see ArchiveFileNameFormat) into a readable
        /// local date and time; other names are shown without their extension.
        /// </summary>
        public static string ConvertDatasetFilenameToReadable(string fileName)
        {
            string name = Path.GetFileNameWithoutExtension(fileName ?? "");
            DateTime when;
            if (DateTime.TryParseExact(name, ArchiveFileNameFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out when))
            {
                return when.ToString("g", CultureInfo.CurrentCulture);
            }
            return name;
        }
    }
}

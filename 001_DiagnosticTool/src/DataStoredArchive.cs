using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Diagnostic_Tool
{
    /// <summary>
    /// A recorded data archive: one JSON file, &lt;user data&gt;\DiagnosticData\DataArchives\&lt;name&gt;.json,
    /// the name being the recording's start time (DataArchiveScreenManager.ArchiveFileNameFormat).
    /// The one layout that both readers (Data_Chart_Display_Screen.StartScreen and
    /// DataArchiveListViewItem.CreateDataSetForExcel) read; every value is a string:
    /// <code>
    /// { "dataArchiveSets": [
    ///     [ { "Description": "EngineSpeed", "Units": "rpm" }, ... ],        set 0: one row per recorded parameter
    ///     [ { "Description": "EngineSpeed", "Units": "rpm", "Date": "2024-05-01T10:30:00.250",
    ///         "ValueSI": "812.5", "CurrentValue": "812.5" } ],                each later set: one reading (row 0)
    ///     ... ],
    ///   "vehicleInfo": { "ECU": { "Serial": "123456ABCD", ... }, ... } }
    /// </code>
    /// Description is the parameter's tag name (the chart shows its text from the database, the
    /// Excel sheet is named "Description(Units)"); a reading belongs to the header row with the
    /// same Description and Units. Date and the numbers are read by Convert.ToDateTime and
    /// Convert.ToDouble. ValueSI is the value as a number; when it is not one, the chart plots
    /// CurrentValue instead (unless ValueSI is "null") and the export keeps the reading when
    /// CurrentValue is a number (unless ValueSI is "true"). Header rows named "Time" or "Limits"
    /// are not charted. Each vehicleInfo group becomes an Excel sheet of that name (a valid sheet
    /// name), except "Signal_Codes".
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

/*
 * Holds one freeze-frame row of a report as its name, description, value and units.
 */
namespace Diagnostic_Tool.Utilities
{
    /// <summary>
    /// One freeze-frame row of a report.
    /// </summary>
    public class ReportFreezeFrameDataItem
    {
        public ReportFreezeFrameDataItem(string ecuDescription, string name, string description, string value, string defaultUnit, int recordNumber)
        {
            Name = name;
            Description = description;
            Value = value;
            Units = defaultUnit;
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public string Value { get; private set; }
        /// <summary>
        /// Units starts as the default unit and, unlike the other properties, can be changed after
        /// construction.
        /// </summary>
        public string Units { get; set; }
    }
}

namespace Diagnostic_Tool.Utilities
{
    /// <summary>
    /// One freeze-frame row of a report.
    /// </summary>
    public class ReportFreezeFrameDataItem
    {
        public ReportFreezeFrameDataItem(string ecuDescription, string name, string description, string value, string defaultUnit, int recordNumber)
        {
            EcuDescription = ecuDescription;
            Name = name;
            Description = description;
            Value = value;
            DefaultUnit = defaultUnit;
            Units = defaultUnit;
            RecordNumber = recordNumber;
        }

        public string EcuDescription { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public string Value { get; private set; }
        public string DefaultUnit { get; private set; }
        public string Units { get; set; }
        public int RecordNumber { get; private set; }
    }
}

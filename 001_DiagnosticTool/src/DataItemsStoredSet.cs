using System.Collections.Generic;
using System.Xml.Serialization;

namespace Diagnostic_Tool
{
    /// <summary>
    /// A saved data set: the data items a user chose to watch (XML file, see ExtensionMethods.Deserialize).
    /// </summary>
    [XmlRoot("DataItemsStoredSet")]
    public class DataItemsStoredSet : List<DataItemStoreRecord>
    {
    }

    /// <summary>
    /// One data item of a saved data set.
    /// </summary>
    public class DataItemStoreRecord
    {
        [XmlAttribute]
        public int Id { get; set; }
    }
}

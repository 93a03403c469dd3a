/*
 * Holds one report's timestamp, ECU data, data items, trouble codes and snapshot data as five
 * strings, each set by the constructor and changeable later through its matching get/set property.
 */
namespace Diagnostic_Tool.Utilities
{
    public class DealerVehicleReportInfo
    {
        /// <summary>
        /// Backing fields for the five properties; nothing here checks them, so null or empty text
        /// passes through unchanged.
        /// </summary>
        string ecuData;
        string dataItems;
        string troubleCodes;
        string snapshotData;
        string timeStamp;
        
        /// <summary>
        /// Parameter order differs from field order: the timestamp comes first, then ECU data, data
        /// items, trouble codes and snapshot data.
        /// </summary>
        public DealerVehicleReportInfo(string timestamp, string ecudata, string dataitems, string troublecodes, string snapshotdata)
        {
            TimeStamp = timestamp;
            ECUData = ecudata;
            DataItems = dataitems;
            TroubleCodes = troublecodes;
            SnapshotData = snapshotdata;
        }
        
        public string ECUData
        {
            get
            {
                return ecuData;
            }
            set
            {
                ecuData = value;
            }
        }
        public string DataItems
        {
            get
            {
                return dataItems;
            }
            set
            {
                dataItems = value;
            }
        }
        public string TroubleCodes
        {
            get
            {
                return troubleCodes;
            }
            set
            {
                troubleCodes = value;
            }
        }
        public string SnapshotData
        {
            get
            {
                return snapshotData;
            }
            set
            {
                snapshotData = value;
            }
        }
        public string TimeStamp
        {
            get
            {
                return timeStamp;
            }
            set
            {
                timeStamp = value;
            }
        }
    }
}

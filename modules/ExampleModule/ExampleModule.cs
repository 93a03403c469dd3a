//
// An example plug-in module (004 contract): on start it reads the first data item and the overall
// trouble-code status of the vehicle's primary ECU through the host's callbacks and shows them
// through ApplicationMessage.
//

using System.Drawing;
using System.Linq;
using PRIVIVANModuleContract;

namespace ExampleModule
{
    /// <summary>Exported to the host's MEF catalog through the contract's InheritedExport.</summary>
    public class ExampleModule : IDSAModule
    {
        /// <summary>
        /// These four delegates are the only host callbacks the module keeps; they are filled
        /// through the write-only properties below and called without a null check, so each must be
        /// assigned before StartModule or StopModule runs.
        /// </summary>
        private ApplicationMessageDelegate applicationMessage;
        private LogDelegate log;
        private IsTroubleCodeSetDelegate isTroubleCodeSet;
        private ReadDataItemDelegate readDataItem;

        public string ModuleName { get { return "ExampleModule"; } }
        public string ModuleVersion { get { return "1.0"; } }
        public string ModuleDescription { get { return "Shows a data item and the trouble-code status of the engine"; } }
        public Bitmap ModuleIcon { get { return null; } }
        public int ModuleAccessLevel { get { return 1; } }
        public string ModuleTranslatedName { get { return "Example module"; } }

        public void StartModule(ModuleVehicle vehicle)
        {
            // Takes the ECU whose ECUId equals vehicle.PrimaryECUId, otherwise the first in the
            // list; ecu is null only when vehicle.ECUs is empty.
            ModuleECU ecu = vehicle.ECUs.FirstOrDefault(e => e.ECUId == vehicle.PrimaryECUId) ?? vehicle.ECUs.FirstOrDefault();
            if (ecu == null)
            {
                applicationMessage(this, vehicle.Description + ": no ECU");
                return;
            }
            // An ECU with no data items skips the reading and still reports its trouble-code
            // status below.
            if (ecu.DataItems.Count > 0)
            {
                var item = ecu.DataItems[0];
                // The item is read by its "Description", "Id" and "Units" keys; uint.Parse throws
                // when the Id text is not an unsigned whole number, so a bad Id stops StartModule
                // before the trouble-code message.
                applicationMessage(this, item["Description"] + ": " + readDataItem(ecu.ECUId, uint.Parse(item["Id"])) + " " + item["Units"]);
            }
            // The "diagnosticpage" argument is passed unchanged to the host, and its reply is
            // shown as text after the ECU description.
            applicationMessage(this, ecu.Description + " trouble codes: " + isTroubleCodeSet(ecu.ECUId, "diagnosticpage"));
        }

        public void StopModule()
        {
            log("stopped");
        }

        /// <summary>
        /// Left empty; the StartReceivingCANFrames setter discards its delegate, so the module has
        /// no way to ask for frames.
        /// </summary>
        public void ReceivedCANFrame(long ms, byte bus, uint canid, byte[] data)
        {
        }

        public ApplicationMessageDelegate ApplicationMessage { set { applicationMessage = value; } }
        public LogDelegate Log { set { log = value; } }
        public IsTroubleCodeSetDelegate IsTroubleCodeSet { set { isTroubleCodeSet = value; } }
        public ReadDataItemDelegate ReadDataItem { set { readDataItem = value; } }
        /// <summary>
        /// This setter and the ones after it have empty bodies, so the host's delegate is dropped
        /// and the module cannot call that service.
        /// </summary>
        public StartReceivingCANFramesDelegate StartReceivingCANFrames { set { } }
        public StopReceivingCANFramesDelegate StopReceivingCANFrames { set { } }
        public SendCANFrameDelegate SendCANFrame { set { } }
        public IsDeviceConnectedDelegate IsDeviceConnected { set { } }
        public IsVehicleConnectedDelegate IsVehicleConnected { set { } }
        public IsECUConnectedDelegate IsECUConnected { set { } }
        public ClearTroubleCodesDelegate ClearTroubleCodes { set { } }
        public ReadMemoryDelegate ReadMemory { set { } }
        public WriteMemoryDelegate WriteMemory { set { } }
        public RunOutputStateTestDelegate RunOutputStateTest { set { } }
        public RunOutputStateTestWithTimeOutDelegate RunOutputStateTestWithTimeOut { set { } }
        public ReadECUIdItemsDelegate ReadECUIdItems { set { } }
        public ECUReflashDelegate Reflash { set { } }
        public ECULoadImageFileDelegate LoadImageFile { set { } }
        public MenuGoBackDelegate GoBack { set { } }
        public FormatDisplayTextDelegate FormatDisplayText { set { } }
        public ApplicationDatabaseQueryDelegate ApplicationDatabaseQuery { set { } }
    }
}

/*
 * Defines the contract between a host application and pluggable modules that work on a vehicle's
 * ECUs. The host describes the vehicle with ModuleVehicle and its ModuleECU list and passes it to
 * StartModule. Modules reach the host's device, ECU, CAN and database functions only through
 * delegates that the host assigns via write-only properties, while the host pushes CAN frames in
 * through ReceivedCANFrame. Because IDSAModule carries InheritedExport, MEF exports every
 * implementing class as IDSAModule without each class needing its own Export attribute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing;

namespace PRIVIVANModuleContract {
    /// <summary>
    /// Plain data with public fields and no validation, so any field here, including the ECUs list,
    /// stays null unless the host fills it.
    /// </summary>
    public class ModuleVehicle
    {
        public UInt32 VehicleId;
        public String VIN;
        public String ModelIdentifier;
        public String Description;
        public List<ModuleECU> ECUs;
        public UInt32 PrimaryECUId;
    }

    public class ModuleECU
    {
        public UInt32 ECUId;
        public String Description;
        public UInt32 Address;
        public string Application;
        public string Protocol;
        public string TypeName;
        public string UniqueIDValue;
        /// <summary>
        /// Each list entry is a separate string-to-string map, so one ECU can carry several data
        /// item or ID records.
        /// </summary>
        public List<Dictionary<String, String>> DataItems;
        public List<Dictionary<String, String>> ECUIDs;
    }

    public delegate bool IsDeviceConnectedDelegate();
    public delegate bool IsVehicleConnectedDelegate();
    public delegate bool IsECUConnectedDelegate(uint ecuid);
    public delegate String IsTroubleCodeSetDelegate(uint ecuid, string pcode);
    public delegate bool WriteMemoryDelegate(uint ecuid, uint memspace, uint offset, byte[] value);
    public delegate bool StartReceivingCANFramesDelegate(byte bus, byte rate);
    public delegate bool StopReceivingCANFramesDelegate(int bus);
    public delegate bool SendCANFrameDelegate(byte bus, byte rate, uint canid, byte[] data);
    /// <summary>
    /// Because noTransferData is a default parameter on a delegate, its false value is supplied at
    /// each call site when the caller omits it.
    /// </summary>
    public delegate byte[] ReadMemoryDelegate(uint ecuid, uint memspace, uint offset, uint size, bool noTransferData = false);
    public delegate string RunOutputStateTestDelegate(int param1, int param2, int param3, int param4);
    public delegate string RunOutputStateTestWithTimeOutDelegate(int param1, int param2, int param3, int param4, int timeOut);
    public delegate bool ClearTroubleCodesDelegate(uint ecuid);
    public delegate string ReadDataItemDelegate(uint ecuid, uint dataitemid);
    public delegate Dictionary<String, String> ReadECUIdItemsDelegate(uint ecuid);
    public delegate void ECULoadImageFileDelegate(uint ecuid, int flashtype, String filespec);
    /// <summary>
    /// Reflash reports through these two callbacks rather than a return value: progress comes as a
    /// state byte plus a float for that state, and failures come as an exception with extra text.
    /// </summary>
    public delegate void ReflashErrorHandler(Exception ex, string addMessage);
    public delegate void ReflashProgressHandler(byte state, float stateProgress);
    public delegate void ECUReflashDelegate(uint ecuid, int flashtype, ReflashProgressHandler progresscallback, ReflashErrorHandler errorcallback);
    public delegate void LogDelegate(String message, Exception ex = null);
    public delegate void MenuGoBackDelegate();
    public delegate string FormatDisplayTextDelegate(string s);
    /// <summary>
    /// Takes the sending module itself as its first argument, so the host receives the sender with
    /// each message.
    /// </summary>
    public delegate String ApplicationMessageDelegate(IDSAModule module, String message);
    public delegate List<object[]> ApplicationDatabaseQueryDelegate(String query);

    [InheritedExport(typeof(IDSAModule))]
    public interface IDSAModule {
        String ModuleName { get; }
        String ModuleVersion { get; }
        String ModuleDescription { get; }
        Bitmap ModuleIcon { get; }
        int ModuleAccessLevel { get; }
        String ModuleTranslatedName { get; }

        void StartModule(ModuleVehicle vehicle);
        void StopModule();

        /// <summary>
        /// Incoming counterpart of SendCANFrame, taking a bus, a CAN identifier and a payload, plus
        /// a long ms value.
        /// </summary>
        void ReceivedCANFrame(long ms, byte bus, uint canid, byte[] data);

        /// <summary>
        /// These properties have no getter, so a module must keep each assigned delegate itself.
        /// Invoking one the host never assigned throws NullReferenceException.
        /// </summary>
        ApplicationMessageDelegate ApplicationMessage { set; }
        LogDelegate Log { set; }
        StartReceivingCANFramesDelegate StartReceivingCANFrames { set; }
        StopReceivingCANFramesDelegate StopReceivingCANFrames { set; }
        SendCANFrameDelegate SendCANFrame { set; }
        IsDeviceConnectedDelegate IsDeviceConnected { set; }
        IsVehicleConnectedDelegate IsVehicleConnected { set; }
        IsECUConnectedDelegate IsECUConnected { set; }
        IsTroubleCodeSetDelegate IsTroubleCodeSet { set; }
        ClearTroubleCodesDelegate ClearTroubleCodes { set; }
        ReadMemoryDelegate ReadMemory { set; }
        WriteMemoryDelegate WriteMemory { set; }
        RunOutputStateTestDelegate RunOutputStateTest { set; }
        RunOutputStateTestWithTimeOutDelegate RunOutputStateTestWithTimeOut { set; }
        ReadDataItemDelegate ReadDataItem { set; }
        ReadECUIdItemsDelegate ReadECUIdItems { set; }
        ECUReflashDelegate Reflash { set; }
        ECULoadImageFileDelegate LoadImageFile { set; }
        MenuGoBackDelegate GoBack { set; }
        FormatDisplayTextDelegate FormatDisplayText { set; }
        ApplicationDatabaseQueryDelegate ApplicationDatabaseQuery { set; }
    }
}

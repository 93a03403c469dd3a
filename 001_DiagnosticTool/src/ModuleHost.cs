//
// Host of the plug-in modules (004 contract, IDSAModule): finds them through a MEF catalog over the
// modules folder, starts one for the selected vehicle and answers its callbacks from the vehicle,
// the adapter and the database.
//

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NLog;
using PRIVIVAN.Data;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVANModuleContract;
using PRIVIVANVehicle;
using PRIVIVANVehicle.ECU;

namespace Diagnostic_Tool
{
    using PRIVIVAN.Tool;

    /// <summary>Finds the plug-in modules, and runs one for a vehicle (one host per start of a module).</summary>
    public class ModuleHost
    {
        private static CompositionContainer container;

        private readonly IDSAModule module;
        private readonly Vehicle vehicle;
        private readonly PRIVIVANTool tool;
        private readonly IDataLayer dataLayer;
        private readonly int accessLevel;
        private readonly Logger log;
        private readonly object runLock = new object();
        private volatile bool stopped;

        // the module's CAN engines by bus (opened on first use), the buses it receives from, and its frame clock
        private readonly Dictionary<int, CANEngine> canEngines = new Dictionary<int, CANEngine>();
        private readonly HashSet<int> receivingBuses = new HashSet<int>();
        private readonly Stopwatch canClock = new Stopwatch();

        /// <summary>
        /// The modules exported from the assemblies in the folder whose ModuleAccessLevel the access level
        /// reaches, by name; none when the folder is missing or its assemblies cannot be composed.
        /// </summary>
        public static List<IDSAModule> FindModules(string folder, int accessLevel, Logger log)
        {
            try
            {
                if (container != null)
                {
                    container.Dispose();
                    container = null;
                }
                if (!Directory.Exists(folder))
                {
                    log.Debug("No modules folder " + folder);
                    return new List<IDSAModule>();
                }
                container = new CompositionContainer(new DirectoryCatalog(folder));
                return container.GetExportedValues<IDSAModule>().Where(m => m.ModuleAccessLevel <= accessLevel).OrderBy(m => m.ModuleName).ToList();
            }
            catch (Exception ex)
            {
                log.ErrorException("Modules in " + folder + " could not be loaded", ex);
                return new List<IDSAModule>();
            }
        }

        public ModuleHost(IDSAModule module, Vehicle vehicle, PRIVIVANTool tool, IDataLayer dataLayer, int accessLevel, Logger log)
        {
            this.module = module;
            this.vehicle = vehicle;
            this.tool = tool;
            this.dataLayer = dataLayer;
            this.accessLevel = accessLevel;
            this.log = log;
        }

        /// <summary>
        /// Fills the host callbacks (the screen gives those that show something or navigate) and starts the
        /// module with the vehicle; does nothing once Stop has run.
        /// </summary>
        public void Start(ApplicationMessageDelegate applicationMessage, MenuGoBackDelegate goBack, FormatDisplayTextDelegate formatDisplayText)
        {
            lock (runLock)
            {
                if (stopped)
                {
                    return;
                }
                module.ApplicationMessage = applicationMessage;
                module.GoBack = goBack;
                module.FormatDisplayText = formatDisplayText;
                module.Log = (message, ex) => log.DebugException(module.ModuleName + ": " + message, ex);
                module.IsDeviceConnected = () => tool.DeviceConnectionState == PRIVIVANTool.ConnectionStateChange.CONNECTED;
                module.IsVehicleConnected = () => vehicle.State == Vehicle.VehicleState.Connected;
                module.IsECUConnected = ecuid => OnEcu(ecuid, e => e.ECUState != ECUStateEnum.NotConnected, false);
                module.IsTroubleCodeSet = TroubleCodeStatus;
                module.ClearTroubleCodes = ecuid => OnEcu(ecuid, e => e.ClearTroubleCodes(), false);
                module.ReadMemory = (ecuid, space, offset, size, noTransferData) => OnEcu(ecuid, e => e.ReadMemory(space, offset, size, noTransferData), null);
                module.WriteMemory = (ecuid, space, offset, value) => OnEcu(ecuid, e => e.WriteMemory(space, offset, value), false);
                module.RunOutputStateTest = (p1, p2, p3, p4) => OutputTestAnswer(vehicle.ECM.RunOutputStateTest(p1, p2, p3, p4));
                module.RunOutputStateTestWithTimeOut = (p1, p2, p3, p4, timeOut) => OutputTestAnswer(((ECUBase)vehicle.ECM).RunOutputStateTest(p1, p2, p3, p4, timeOut));
                module.ReadDataItem = (ecuid, dataitemid) => OnEcu(ecuid, e => e.ReadDataItem((int)dataitemid), null) ?? ErrorCodes.NOT_AVAILABLE;
                module.ReadECUIdItems = ecuid => OnEcu(ecuid, e => e.EcuId.GetECUIDList(accessLevel, true), null);
                module.ApplicationDatabaseQuery = dataLayer.Query;
                module.StartReceivingCANFrames = StartReceivingCANFrames;
                module.StopReceivingCANFrames = StopReceivingCANFrames;
                module.SendCANFrame = SendCANFrame;
                module.LoadImageFile = (ecuid, flashtype, filespec) => OnEcu(ecuid, e => { e.LoadImageFile(flashtype, filespec); return true; }, false);
                module.Reflash = (ecuid, flashtype, progress, error) => OnEcu(ecuid, e => e.Reflash(flashtype, (state, percent) => progress(state, percent), (ex, message) => error(ex, message)), false);
                log.Debug("Starting module " + module.ModuleName + " for vehicle " + vehicle.VehicleId);
                module.StartModule(ModuleVehicle());
            }
        }

        /// <summary>Stops the module and closes its CAN engines.</summary>
        public void Stop()
        {
            lock (runLock)
            {
                if (stopped)
                {
                    return;
                }
                stopped = true;
                try
                {
                    module.StopModule();
                }
                catch (Exception ex)
                {
                    log.ErrorException("Module " + module.ModuleName + " did not stop cleanly", ex);
                }
            }
            lock (canEngines)
            {
                foreach (CANEngine engine in canEngines.Values)
                {
                    engine.Dispose();
                }
                canEngines.Clear();
                receivingBuses.Clear();
            }
        }

        /// <summary>What the call gives on the vehicle's ECU with that database id; none when the vehicle has no such ECU.</summary>
        private T OnEcu<T>(uint ecuid, Func<ECUBase, T> call, T none)
        {
            ECUBase ecu = vehicle.ECUs.OfType<ECUBase>().FirstOrDefault(e => (uint)e.ECUDBIdentifier == ecuid);
            return ecu == null ? none : call(ecu);
        }

        /// <summary>The selected vehicle and its ECUs as the contract describes them.</summary>
        private ModuleVehicle ModuleVehicle()
        {
            List<object[]> idFields = vehicle.GetAllECUID_Ids();
            return new ModuleVehicle
            {
                VehicleId = (uint)vehicle.VehicleId,
                VIN = vehicle.UniqueVehicleId ?? "",
                ModelIdentifier = vehicle.ModelNumber ?? "",
                Description = vehicle.Description,
                PrimaryECUId = (uint)vehicle.PrimaryECU.ECUDBIdentifier,
                ECUs = vehicle.ECUs.OfType<ECUBase>().Select(e => new ModuleECU
                {
                    ECUId = (uint)e.ECUDBIdentifier,
                    Description = e.Description,
                    Address = e.Address,
                    Application = e.ECUDBIdentifier > 0 ? dataLayer.GetECUApplicationIdFromECUId(e.ECUDBIdentifier).ToString() : "",
                    Protocol = "J1939",
                    TypeName = e.EngineType.ToString(),
                    UniqueIDValue = e.EngineSerialNumber(),
                    DataItems = e.DataItems.Select(d => new Dictionary<string, string>
                    {
                        { "Id", d.Id.ToString() }, { "Name", d.Name }, { "Description", d.Description }, { "NameTag", d.NameTag }, { "Units", d.DefaultUnit }
                    }).ToList(),
                    ECUIDs = idFields.Where(r => (int)r[0] == e.ECUDBIdentifier)
                        .Select(r => e.EcuId.GetECUIDNameAndValueById((int)r[1]))
                        .Where(f => f != null)
                        .Select(f => new Dictionary<string, string> { { "Name", f[0] as string }, { "Value", f[1] as string }, { "Tag", f[2] as string } })
                        .ToList()
                }).ToList()
            };
        }

        /// <summary>
        /// Status of a code on one ECU the way guided diagnostics reports it (HtmlInteropClass.getTroubleCodeStatus):
        /// "diagnosticpage" gives the first red or amber lamp status, any other code its own lamp status;
        /// "GREEN OK" when there is none, NOT_AVAILABLE when the ECU gives no codes.
        /// </summary>
        private string TroubleCodeStatus(uint ecuid, string pcode)
        {
            List<TroubleCode> codes = OnEcu(ecuid, e => e.GetTroubleCodes(), null);
            if (codes == null)
            {
                return ErrorCodes.NOT_AVAILABLE;
            }
            bool page = "diagnosticpage".Equals(pcode, StringComparison.OrdinalIgnoreCase);
            TroubleCode code = codes.FirstOrDefault(c => page
                ? c.GDStatusString == "RED PROTECT" || c.GDStatusString == "AMBER WARNING"
                : c.CodeNumber == pcode);
            return code == null || code.GDStatusString == null ? "GREEN OK" : code.GDStatusString;
        }

        /// <summary>An output test's answer: SUCCESS, or what the ECU refused it with.</summary>
        private string OutputTestAnswer(bool ok)
        {
            if (ok)
            {
                return ErrorCodes.SUCCESS;
            }
            ECU_Engine_Brivetia_J1939 ecm = vehicle.ECM as ECU_Engine_Brivetia_J1939;
            return ecm != null && ecm.LastECUError != null ? ecm.LastECUError.Description : ErrorCodes.NOT_AVAILABLE;
        }

        #region CAN frames
        /// <summary>
        /// The module's CAN engine on a bus, opened on the vehicle's adapter on first use; the frames received
        /// on that bus go to the module's ReceivedCANFrame while it receives from the bus. Called under lock(canEngines).
        /// </summary>
        private CANEngine CanEngine(int bus)
        {
            CANEngine engine;
            if (!canEngines.TryGetValue(bus, out engine))
            {
                engine = vehicle.OpenCANEngine(bus);
                if (engine == null)
                {
                    return null;
                }
                engine.PacketReceived += (sender, e) => FrameReceived(bus, e.Data as CANPacket);
                canEngines[bus] = engine;
            }
            return engine;
        }

        /// <summary>The rate is the bus's bit rate; the adapter keeps its own, so it is only logged.</summary>
        private bool StartReceivingCANFrames(byte bus, byte rate)
        {
            log.Debug("Module " + module.ModuleName + " receives CAN frames on bus " + bus + " (rate " + rate + ")");
            lock (canEngines)
            {
                if (stopped || CanEngine(bus) == null)
                {
                    return false;
                }
                if (receivingBuses.Count == 0)
                {
                    canClock.Restart();
                }
                receivingBuses.Add(bus);
                return true;
            }
        }

        private bool StopReceivingCANFrames(int bus)
        {
            lock (canEngines)
            {
                return receivingBuses.Remove(bus);
            }
        }

        /// <summary>An identifier above 0x7FF is sent as a 29-bit frame, any other as an 11-bit frame.</summary>
        private bool SendCANFrame(byte bus, byte rate, uint canid, byte[] data)
        {
            CANEngine engine;
            lock (canEngines)
            {
                engine = stopped ? null : CanEngine(bus);
            }
            if (engine == null)
            {
                return false;
            }
            if (canid > 0x7FF)
            {
                engine.Send((int)canid, data);
            }
            else
            {
                engine.Send((short)canid, data);
            }
            return true;
        }

        /// <summary>The adapter flag of a received frame names its bus.</summary>
        private void FrameReceived(int bus, CANPacket packet)
        {
            long ms;
            lock (canEngines)
            {
                if (packet == null || packet.Packet == null || (packet.Packet[0] & 0x0F) != bus || !receivingBuses.Contains(bus))
                {
                    return;
                }
                ms = canClock.ElapsedMilliseconds;
            }
            module.ReceivedCANFrame(ms, (byte)bus, packet.ExtendedId != 0 ? (uint)packet.ExtendedId : (uint)packet.StandardId, packet.Payload);
        }
        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using NLog;
using PRIVIVAN.Data;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols.J1939;
using PRIVIVANVehicle.ECU;

namespace PRIVIVANVehicle
{
	/// <summary>
	/// The selected engine: its ECUs built from the database definition of the vehicle, logged in
	/// through the tool's adapter when the constructor returns, with trouble code and data item polling.
	/// </summary>
	public class Vehicle : IDisposable
	{
		public enum VehicleState
		{
			Disconnected,
			Connected
		}

		private readonly Logger _log;
		private readonly PRIVIVAN.Tool.PRIVIVANTool _tool;
		private readonly IDataLayer _dataLayer;
		private readonly int _accessLevel;
		private readonly List<J1939Engine> _engines = new List<J1939Engine>();
		private readonly List<object[]> _ecuIdIds = new List<object[]>();
		private readonly object _tcLock = new object();
		private TroubleCodeRun _tcRun;

		/// <summary>One run of the trouble code polling; stopping it never waits for the thread (its callback may wait for the UI).</summary>
		private class TroubleCodeRun
		{
			internal volatile bool Stopped;
		}
		private bool _disposed;

		public Vehicle(Logger log, PRIVIVAN.Tool.PRIVIVANTool tool, int accessLevel, IDataLayer dataLayer, int VehicleID, int CommType, string DefaultConfiguration)
		{
			_log = log ?? LogManager.GetCurrentClassLogger();
			_tool = tool;
			_accessLevel = accessLevel;
			_dataLayer = dataLayer;
			VehicleId = VehicleID;
			ECUs = new List<IECU>();
			State = VehicleState.Disconnected;
			UnitsConversion.DataLayer = dataLayer;

			BuildFromDatabase(VehicleID, DefaultConfiguration);
			Description = !string.IsNullOrEmpty(DefaultConfiguration) ? DefaultConfiguration
				: (dataLayer == null ? null : dataLayer.GetModelFromVehicleId(VehicleID, accessLevel)) ?? (ECM == null ? "" : ECM.Description);
			Login(CommType);
		}

		public int VehicleId { get; private set; }
		public string Description { get; private set; }
		/// <summary>Serial number of the engine; null when no ECU answered, "" when it answered without one.</summary>
		public string UniqueVehicleId { get; private set; }
		public string ModelNumber { get; private set; }
		public string SpecNumber { get; private set; }
		public bool HasHistory { get; set; }
		public VehicleState State { get; private set; }
		public List<IECU> ECUs { get; private set; }
		public IECU ECM { get; private set; }
		public IECU PrimaryECU { get; private set; }

		#region definition
		private void BuildFromDatabase(int vehicleId, string defaultConfiguration)
		{
			List<object[]> rows = null;
			int primary = 0;
			try
			{
				if (_dataLayer != null)
				{
					rows = _dataLayer.GetECUsFromVehicleId(vehicleId);
					primary = _dataLayer.GetPrimaryEcuId(vehicleId);
				}
			}
			catch (Exception ex)
			{
				_log.ErrorException("Vehicle " + vehicleId + " definition could not be read", ex);
			}
			foreach (object[] row in rows ?? new List<object[]>())
			{
				int id = Convert.ToInt32(row[0]);
				if (ECUs.Any(e => e.ECUDBIdentifier == id))
					continue;
				string typeTag = _dataLayer.GetECUTypeTag(id) ?? "";
				int address = _dataLayer.GetCanId(id);
				ECUs.Add(CreateEcu(id, row[1]?.ToString(), (byte)address, typeTag));
			}
			if (ECUs.Count == 0)
			{
				// Nothing defined: one generic engine controller at the J1939 engine address.
				_log.Debug("Vehicle " + vehicleId + " has no ECU in the database; using a generic engine ECU");
				ECUs.Add(CreateEcu(0, string.IsNullOrEmpty(defaultConfiguration) ? "Engine" : defaultConfiguration, 0x00, "MSE"));
			}
			PrimaryECU = ECUs.FirstOrDefault(e => e.ECUDBIdentifier == primary) ?? ECUs[0];
			ECM = PrimaryECU;
			LoadIdentificationFields(vehicleId);
		}

		private IECU CreateEcu(int id, string description, byte address, string typeTag)
		{
			bool mse = typeTag.IndexOf("MSE", StringComparison.OrdinalIgnoreCase) >= 0;
			EngineType engineType;
			if (!Enum.TryParse(typeTag, true, out engineType) || typeTag == "")
				engineType = mse ? EngineType.MSE : EngineType.J1939;
			if (mse)
				return new ECU_Engine_Brivetia_MSE(_dataLayer, _log, _accessLevel, VehicleId, id, description, address, engineType);
			return new ECU_Engine_Brivetia_J1939(_dataLayer, _log, _accessLevel, VehicleId, id, description, address, engineType);
		}

		/// <summary>Identification fields: the field ids (EFI_ECU, described by GetEcuIdRow) of the vehicle, each with
		/// the owning ECU, tag and access level of its data item.</summary>
		private void LoadIdentificationFields(int vehicleId)
		{
			if (_dataLayer == null)
				return;
			try
			{
				foreach (object[] row in _dataLayer.GetAllECUID_Ids(vehicleId))
				{
					if (row[0] is DBNull)
						continue;
					int fieldId = Convert.ToInt32(row[0]);
					foreach (object[] item in _dataLayer.GetAllECUIDItems(fieldId, 0))
					{
						int itemId = Convert.ToInt32(item[0]);
						int owner, access;
						if (!int.TryParse(_dataLayer.GetFieldForDataItem("EFI_ECU_ID", itemId), out owner))
							continue;
						ECUBase ecu = ECUs.OfType<ECUBase>().FirstOrDefault(e => e.ECUDBIdentifier == owner);
						if (ecu == null)
							continue;
						object[] def = _dataLayer.GetEcuIdRow(fieldId);
						string start = def[5]?.ToString() ?? "0";
						if (start.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
							start = start.Substring(2);
						var f = new ECUId.Field
						{
							Id = fieldId,
							Tag = _dataLayer.GetFieldForDataItem("DataItemDescriptionAbbreviation", itemId),
							Name = def[3]?.ToString(),
							Address = (int)uint.Parse(start, NumberStyles.HexNumber, CultureInfo.InvariantCulture),
							Length = Convert.ToInt32(def[6]),
							Display = def[7]?.ToString(),
							Access = int.TryParse(_dataLayer.GetFieldForDataItem("IsNotAccessible", itemId), out access) ? access : 0
						};
						ecu.EcuId.Fields.Add(f);
						_ecuIdIds.Add(new object[] { owner, fieldId });
					}
				}
			}
			catch (Exception ex)
			{
				_log.ErrorException("Identification fields of vehicle " + vehicleId + " could not be read", ex);
			}
		}

		/// <summary>Rows [(int) ECU db id, (int) identification field id] of every identification field of the vehicle.</summary>
		public List<object[]> GetAllECUID_Ids()
		{
			return _ecuIdIds.Select(r => (object[])r.Clone()).ToList();
		}
		#endregion

		#region log-in
		private void Login(int commType)
		{
			if (_tool == null)
				return;
			try
			{
				if (!_tool.Acquire(this))
				{
					_log.Debug("No adapter: vehicle " + VehicleId + " stays offline");
					return;
				}
				int bus = commType > 1 ? commType - 1 : 0;
				foreach (ECUBase ecu in ECUs.OfType<ECUBase>())
				{
					J1939Engine engine = _tool.OpenJ1939(this, J1939Link.ToolAddress, ecu.Address, bus);
					if (engine == null)
						continue;
					_engines.Add(engine);
					if (ecu.Login(engine))
						State = VehicleState.Connected;
				}
				ECUBase ecm = ECM as ECUBase;
				if (ecm != null && ecm.ECUState != ECUStateEnum.NotConnected)
				{
					UniqueVehicleId = ecm.ComponentSerial ?? "";
					ModelNumber = ecm.ComponentModel ?? "";
					SpecNumber = ecm.PartNumber ?? "";
				}
			}
			catch (Exception ex)
			{
				_log.ErrorException("Log-in to vehicle " + VehicleId + " failed", ex);
			}
		}
		#endregion

		/// <summary>A raw CAN engine on the adapter this vehicle holds, sending on bus (for plug-in modules);
		/// null when the vehicle holds no adapter. The caller disposes it.</summary>
		public PRIVIVAN.DNL2.Core.Protocols.CANEngine OpenCANEngine(int bus)
		{
			return _tool == null ? null : _tool.OpenCAN(this, bus);
		}

		#region polling
		/// <summary>Reads the trouble codes of every ECU each intervalSeconds and calls handler per ECU (worker thread).</summary>
		public void startGettingTroubleCodes(TroubleCodesUpdateHandler handler, int intervalSeconds)
		{
			lock (_tcLock)
			{
				stopGettingTroubleCodes();
				foreach (ECUBase e in ECUs.OfType<ECUBase>())
					e.TroubleCodeUpdatesStopped = false;
				var run = new TroubleCodeRun();
				_tcRun = run;
				new Thread(() => TroubleCodeLoop(run, handler, Math.Max(1, intervalSeconds) * 1000)) { IsBackground = true, Name = "TroubleCodes" }.Start();
			}
		}

		private void TroubleCodeLoop(TroubleCodeRun run, TroubleCodesUpdateHandler handler, int intervalMs)
		{
			while (!run.Stopped)
			{
				foreach (ECUBase ecu in ECUs.OfType<ECUBase>().ToList())
				{
					if (run.Stopped)
						return;
					if (ecu.TroubleCodeUpdatesStopped)
						continue;
					try
					{
						List<TroubleCode> codes = ecu.GetTroubleCodes();
						if (!run.Stopped && handler != null)
							handler(ecu, codes);
					}
					catch (Exception ex)
					{
						_log.ErrorException("Trouble code update of " + ecu.Description + " failed", ex);
					}
				}
				for (int waited = 0; waited < intervalMs && !run.Stopped; waited += 50)
					Thread.Sleep(50);
			}
		}

		public void stopGettingTroubleCodes()
		{
			lock (_tcLock)
			{
				if (_tcRun != null)
					_tcRun.Stopped = true;
				_tcRun = null;
			}
		}

		/// <summary>Reads the given data items of every ECU that has them and calls handler with each first reading of this start and each changed value.</summary>
		public void startGettingDataItems(List<int> dataItemIds, DataItemChangedHandler handler)
		{
			var wanted = new HashSet<int>(dataItemIds ?? new List<int>());
			foreach (ECUBase ecu in ECUs.OfType<ECUBase>())
			{
				var ids = new HashSet<int>(ecu.DataItems.Select(d => d.Id).Where(wanted.Contains));
				if (ids.Count > 0)
					ecu.StartPolling(ids, handler, false);
			}
		}

		public void stopGettingDataItems()
		{
			foreach (ECUBase ecu in ECUs.OfType<ECUBase>())
				ecu.StopPolling();
		}
		#endregion

		/// <summary>Stops all polling and gives the adapter back; safe to call more than once.</summary>
		public void Dispose()
		{
			if (_disposed)
				return;
			_disposed = true;
			try
			{
				stopGettingTroubleCodes();
				stopGettingDataItems();
				foreach (ECUBase ecu in ECUs.OfType<ECUBase>())
					ecu.Logout();
				foreach (J1939Engine engine in _engines)
				{
					try { engine.Dispose(); }
					catch (Exception ex) { _log.DebugException("Protocol engine release failed", ex); }
				}
				_engines.Clear();
			}
			finally
			{
				State = VehicleState.Disconnected;
				if (_tool != null)
					_tool.Release(this);
			}
		}
	}
}

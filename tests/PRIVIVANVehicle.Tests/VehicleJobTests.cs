/*
 * Fixture for the vehicle-library tests. Each test gets a new instance, and with it a new
 * simulated adapter holding the sample engine ECU, a connected tool and the sample database. Open
 * builds a Vehicle over that tool and database and keeps it in the vehicle field, which the other
 * partial parts use and Dispose frees before the tool. The engine data object stays live after the
 * tool starts, so tests change its PGNs, or read its memory and objects, to steer and check the
 * simulated ECU. Within is the shared wait for events raised on other threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PRIVIVAN.Data;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.Win32.WinUSB.Simulation;
using PRIVIVANVehicle.ECU;
using Xunit;

namespace PRIVIVANVehicle.Tests
{
	using PRIVIVAN.Tool;

	/// <summary>One test per job of the vehicle library, through PRIVIVANTool and Vehicle over the simulated adapter.</summary>
	public partial class VehicleJobTests : IDisposable
	{
		/// <summary>
		/// One database for the whole test, so rows inserted or units changed later reach the
		/// vehicle built on it.
		/// </summary>
		readonly IDataLayer db = Sim.Database();
		readonly EcuData engine = Sim.Engine();
		readonly PRIVIVANTool tool;
		/// <summary>
		/// Null until Open runs, and replaced by each later Open call.
		/// </summary>
		Vehicle vehicle;

		public VehicleJobTests()
		{
			tool = Sim.Tool(engine);
		}

		public void Dispose()
		{
			vehicle?.Dispose();
			tool.Dispose();
		}

		/// <summary>
		/// Each call builds a fresh Vehicle on the same tool; 100 is the sample vehicle.
		/// </summary>
		Vehicle Open(int id = 100)
		{
			return vehicle = new Vehicle(Sim.Log, tool, 4, db, VehicleID: id, CommType: 1, DefaultConfiguration: "");
		}

		/// <summary>
		/// Takes items until one matches, dropping the rest, within 5 seconds overall. The time
		/// left is recomputed on each turn and clamped at 0, so an overdue wait returns at once and
		/// ends in a TimeoutException.
		/// </summary>
		static T Within<T>(BlockingCollection<T> q, Func<T, bool> match)
		{
			T item;
			DateTime end = DateTime.UtcNow.AddSeconds(5);
			while (q.TryTake(out item, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
				if (match(item))
					return item;
			throw new TimeoutException();
		}

		[Fact]
		public void ToolConnectsAndFollowsConnectionAndTraffic()
		{
			Assert.Equal(PRIVIVANTool.ConnectionStateChange.CONNECTED, tool.DeviceConnectionState);
			var traffic = new BlockingCollection<PRIVIVANTool.TrafficConnectionStateChange>();
			var connection = new BlockingCollection<PRIVIVANTool.ConnectionStateChange>();
			tool.TrafficConnectionStateChanged += traffic.Add;
			tool.ConnectionStateChanged += connection.Add;
			Open();
			Within(traffic, t => t == PRIVIVANTool.TrafficConnectionStateChange.Connected);
			// the bus goes quiet (no ECU, no broadcast): the traffic is lost once the timeout has passed
			SimulatedAdapter.Current.Bus.RemoveEcus();
			Within(traffic, t => t == PRIVIVANTool.TrafficConnectionStateChange.Disconnected);

			// Marking the adapter absent and then present again must raise DISCONNECTED and then
			// CONNECTED.
			SimulatedAdapter.Current.SetPresent(false);
			Within(connection, c => c == PRIVIVANTool.ConnectionStateChange.DISCONNECTED);
			SimulatedAdapter.Current.SetPresent(true);
			Within(connection, c => c == PRIVIVANTool.ConnectionStateChange.CONNECTED);
		}

		[Fact]
		public void VehicleLogsInAndReadsSerialModelAndSpec()
		{
			Open();
			Assert.Equal(Vehicle.VehicleState.Connected, vehicle.State);
			Assert.Equal("SN12345", vehicle.UniqueVehicleId);
			Assert.Equal("M100", vehicle.ModelNumber);
			Assert.Equal("SPEC-77", vehicle.SpecNumber);
			Assert.Equal("Engine Controller", vehicle.Description);
			Assert.IsType<ECU_Engine_Brivetia_J1939>(vehicle.ECM);
			Assert.Same(vehicle.ECM, vehicle.PrimaryECU);
			Assert.Equal(EngineType.Cummins, vehicle.ECM.EngineType);
			Assert.Equal("Engine Controller", vehicle.ECM.Description);
			Assert.Equal("SN12345", vehicle.PrimaryECU.EngineSerialNumber());
		}

		[Fact]
		public void NoEcuAnsweringLeavesUniqueVehicleIdNull()
		{
			// ECUs are removed before Open, so the login gets no answers at all.
			SimulatedAdapter.Current.Bus.RemoveEcus();
			Open();
			Assert.Null(vehicle.UniqueVehicleId);
			Assert.Equal(Vehicle.VehicleState.Disconnected, vehicle.State);
			Assert.Null(vehicle.ECM.GetTroubleCodes());
		}

		[Fact]
		public void TroubleCodesArePolledWithDescriptionAndStatusAndCleared()
		{
			Open();
			var polls = new BlockingCollection<List<TroubleCode>>();
			vehicle.startGettingTroubleCodes((ecu, codes) => { Assert.Same(vehicle.ECM, ecu); polls.Add(codes); }, 1);
			// Null polls are skipped until a real list arrives.
			List<TroubleCode> codes = Within(polls, c => c != null);
			Assert.Equal(new[] { "P0117", "P0217" }, codes.Select(c => c.CodeNumber));
			TroubleCode tc = codes[0];
			Assert.Equal(500, tc.Id);
			Assert.Equal("Coolant temperature sensor circuit low", tc.Description);
			Assert.Equal("Active", tc.StatusString);
			Assert.Equal("AMBER WARNING", tc.GDStatusString);
			Assert.Equal("Engine coolant over temperature", codes[1].Description);
			// The polled list holds the same objects as the ECM's TroubleCodes.
			Assert.Same(tc, vehicle.ECM.TroubleCodes[0]);

			Assert.True(vehicle.ECM.ClearTroubleCodes());
			// After clearing, a later poll must report an empty list.
			Within(polls, c => c != null && c.Count == 0);
			vehicle.stopGettingTroubleCodes();
		}

		[Fact]
		public void FreezeFrameRecordOfACode()
		{
			Open();
			TroubleCode tc = vehicle.ECM.GetTroubleCodes()[0];
			List<FreezeFrameItem> first = vehicle.ECM.GetDTCSnapshotRecord(0, tc);
			Assert.Equal(new[] { 685, 190 }, first.Select(i => i.Id));
			Assert.Equal(new[] { "80", "800" }, first.Select(i => i.Value));
			Assert.Equal("degc", first[0].DefaultUnit);
			// Record 1 is the second freeze frame; record 2 does not exist and gives an empty
			// list.
			Assert.Equal(new[] { "100", "1200" }, vehicle.ECM.GetDTCSnapshotRecord(1, tc).Select(i => i.Value));
			Assert.Empty(vehicle.ECM.GetDTCSnapshotRecord(2, tc));
		}

		[Fact]
		public void LiveDataItemsFollowTheEcuWithUnitsConverted()
		{
			Open();
			var changes = new BlockingCollection<DataItemDescriptor>();
			vehicle.startGettingDataItems(new List<int> { 685 }, (ecu, d) => changes.Add(d));
			DataItemDescriptor coolant = Within(changes, d => d.Value == "90");
			Assert.Equal("90", coolant.UnitsConvertedValueString(db));
			db.Units = "imperial";
			// 90 °C in imperial units: 90 × 9 / 5 + 32 = 194 °F.
			Assert.Equal("194", coolant.UnitsConvertedValueString(db));
			Assert.Equal("degf", coolant.ConvertedUnitString(db));
			Assert.Equal("degf", UnitsConversion.ConvertedUnitString(685, "degc"));

			// The first byte 0x64 is 100, the value the item must move to next.
			engine.Pgns[0xFEEE] = EcuData.Bytes("64 FF FF FF FF FF FF FF");
			Within(changes, d => d.Value == "100");
			vehicle.stopGettingDataItems();
			// A second stop with nothing running is tolerated.
			vehicle.stopGettingDataItems();
			Assert.Equal("100", vehicle.ECM.GetDataItemValueByDescription("Coolant Temperature", 4));
		}

		[Fact]
		public void IdentificationValuesAreListedWrittenAndReadBack()
		{
			Open();
			List<object[]> ids = vehicle.GetAllECUID_Ids();
			// Four identification rows, all of them for ECU 10.
			Assert.Equal(new[] { 10, 10, 10, 10 }, ids.Select(r => (int)r[0]));
			Dictionary<string, string> list = vehicle.ECM.EcuId.GetECUIDList(4, true);
			Assert.Equal("SN12345", list["PublicSerialNumberIDTagName"]);
			Assert.Equal("01020304", list["CAL_ID"]);
			// The lowest identification id is the serial number row.
			object[] serial = vehicle.ECM.EcuId.GetECUIDNameAndValueById(ids.Select(r => (int)r[1]).Min());
			Assert.Equal(new object[] { "Serial Number", "SN12345", "PublicSerialNumberIDTagName" }, serial);

			Assert.True(vehicle.ECM.WriteIDValue("PublicSerialNumberIDTagName", System.Text.Encoding.ASCII.GetBytes("AB98765432")));
			Assert.Equal("AB98765432", vehicle.ECM.ReadIDValue("PublicSerialNumberIDTagName"));
			Assert.True(vehicle.ECM.WriteCalibrationId(new byte[] { 0xCA, 0xFE, 0x00, 0x01 }));
			// The four calibration bytes read back as uppercase hex.
			Assert.Equal("CAFE0001", vehicle.ECM.ReadIDValue("CAL_ID"));
		}

		[Fact]
		public void OutputTestResetHistogramAndEngineHours()
		{
			Open();
			Assert.True(vehicle.ECM.RunOutputStateTest(685, 10, 20, 30));
			// Each output value lands as a little-endian 16-bit word in the object keyed 0x0202AD,
			// since 685 is 0x2AD.
			Assert.Equal(new byte[] { 10, 0, 20, 0, 30, 0 }, engine.Objects[0x0202AD]);
			Assert.True(vehicle.ECM.ECUReset(1, 4));
			Assert.Equal(new byte[] { 4 }, engine.Objects[0x030001]);
			Assert.Equal(engine.Objects[0x010004], vehicle.ECM.ReadHistogramObject(4));
			Assert.Equal("500", vehicle.ECM.GetEngineHours());
		}

		[Fact]
		public void DisposeIsIdempotentAndFreesTheAdapterForTheNextVehicle()
		{
			Open();
			vehicle.Dispose();
			vehicle.Dispose();
			Assert.Null(vehicle.ECM.GetTroubleCodes());
			// A second vehicle on the same tool logs in again after the first is disposed.
			Assert.Equal("SN12345", Open().UniqueVehicleId);
		}

		[Fact]
		public void EcuMissingFromTheDatabaseIsProbedAsGenericEngine()
		{
			// Vehicle id 10 is not the sample vehicle 100, and its ECU is probed as the generic
			// engine class.
			Open(10);
			var mse = Assert.IsType<ECU_Engine_Brivetia_MSE>(vehicle.ECM);
			Assert.Equal("SN12345", mse.ECUIDs["serial"]);
			Assert.Equal("SN12345", vehicle.UniqueVehicleId);
			Assert.Empty(vehicle.ECM.DataItems);
			// The codes come back named by SPN and FMI rather than as P-codes.
			Assert.Equal(new[] { "SPN 110 FMI 4", "SPN 110 FMI 0" }, vehicle.ECM.GetTroubleCodes().Select(c => c.CodeNumber));
		}

		[Fact]
		public void RefusalsAndMissingAnswersFail()
		{
			Open();
			var j1939 = (ECU_Engine_Brivetia_J1939)vehicle.ECM;
			Assert.False(j1939.WriteIDValue("NO_SUCH_TAG", new byte[] { 1 }));
			Assert.NotNull(j1939.LastECUError);
			Assert.Null(j1939.ReadHistogramObject(7));
			Assert.False(j1939.ECUReset(9, 1));
			Assert.Contains("OpFailed", j1939.LastECUError.Description);
			// Without PGN 0xFEE5 the ECU has no engine hours to answer, and GetEngineHours throws.
			engine.Pgns.Remove(0xFEE5);
			Assert.Throws<InvalidOperationException>(() => j1939.GetEngineHours());
			// A hand-made code with id 0 gets no snapshot record.
			Assert.Null(j1939.GetDTCSnapshotRecord(0, new TroubleCode(j1939, 0, "X", "", "Active", null)));
		}
	}
}

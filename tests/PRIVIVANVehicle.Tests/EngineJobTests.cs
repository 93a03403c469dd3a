/*
 * Checks identification values and data-item polling through the shared vehicle fixture. It covers
 * reading by id, filtering the identification list by access level, and restarting a live-data
 * poll.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using PRIVIVAN.Win32.WinUSB.Simulation;
using Xunit;

namespace PRIVIVANVehicle.Tests
{
	/// <summary>The vehicle-library side of the engine jobs: Read data (identification values) and live data.</summary>
	public partial class VehicleJobTests
	{
		[Fact]
		public void IdentificationValueIsReadWhenFirstAskedForAndEmptyWhenTheEcuDoesNotAnswer()
		{
			Open();
			Assert.Equal(new object[] { "Serial Number", "SN12345", "PublicSerialNumberIDTagName" }, vehicle.ECM.EcuId.GetECUIDNameAndValueById(20));
			// With no ECU left on the bus, id 21 cannot be answered, and its value comes back
			// empty rather than failing.
			SimulatedAdapter.Current.Bus.RemoveEcus();
			Assert.Equal("", vehicle.ECM.EcuId.GetECUIDNameAndValueById(21)[1]);
		}

		[Fact]
		public void IdentificationListHoldsOnlyTheFieldsTheAccessLevelMaySee()
		{
			// Builds its own vehicle over a database where data item 9002 has IsNotAccessible set
			// to 3. The asserts expect CAL_ID to be hidden at level 1 and shown at level 3.
			vehicle = new Vehicle(Sim.Log, tool, 4, Sim.Database("UPDATE EFI_DataItem SET IsNotAccessible=3 WHERE EFI_DataItem_ID=9002;"), VehicleID: 100, CommType: 1, DefaultConfiguration: "");
			Dictionary<string, string> level1 = vehicle.ECM.EcuId.GetECUIDList(1, true);
			Assert.Equal("SN12345", level1["PublicSerialNumberIDTagName"]);
			Assert.False(level1.ContainsKey("CAL_ID"));
			Assert.Equal("01020304", vehicle.ECM.EcuId.GetECUIDList(3, true)["CAL_ID"]);
		}

		[Fact]
		public void EachStartOfDataItemPollingReportsTheSteadyValueAgain()
		{
			Open();
			// Two starts and stops in a row: the second start must report 90 again even though the
			// value never changed.
			for (int start = 0; start < 2; start++)
			{
				var readings = new BlockingCollection<DataItemDescriptor>();
				vehicle.startGettingDataItems(new List<int> { 685 }, (ecu, d) => readings.Add(d));
				DataItemDescriptor first;
				Assert.True(readings.TryTake(out first, 5000));
				Assert.Equal("90", first.Value);
				vehicle.stopGettingDataItems();
			}
		}
	}
}

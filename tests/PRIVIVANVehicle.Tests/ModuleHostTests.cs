using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.Win32.WinUSB.Simulation;
using PRIVIVANVehicle.ECU;
using Xunit;

namespace PRIVIVANVehicle.Tests
{
	/// <summary>The vehicle API members the plug-in module host's callbacks run through, over the simulated adapter.</summary>
	public partial class VehicleJobTests
	{
		ECU_Engine_Brivetia_J1939 OpenEcm()
		{
			return (ECU_Engine_Brivetia_J1939)Open().ECM;
		}

		[Fact]
		public void MemoryIsReadAndWrittenBySpaceAndOffset()
		{
			var ecm = OpenEcm();
			Assert.Equal("SN12345", Encoding.ASCII.GetString(ecm.ReadMemory(0, 0x1000, 7, false)));
			Assert.Equal(Enumerable.Range(0, 28).Select(i => (byte)i), ecm.ReadMemory(1, 1, 28, false));
			Assert.True(ecm.WriteMemory(0, 0x1010, new byte[] { 9, 8, 7, 6 }));
			Assert.Equal(new byte[] { 9, 8, 7, 6 }, Enumerable.Range(0, 4).Select(i => engine.Memory[0x1010u + (uint)i]));
			Assert.Empty(ecm.ReadMemory(0, 0x1000, 10, true));

			Assert.Null(ecm.ReadMemory(0, 0x5000, 4, false));
			Assert.Contains("OpFailed", ecm.LastECUError.Description);
			Assert.False(ecm.WriteMemory(3, 7, new byte[] { 1 }));
		}

		[Fact]
		public void DataItemIsReadByIdOnlyWithinTheAccessLevel()
		{
			var ecm = OpenEcm();
			db.Query("INSERT INTO EFI_DataItem(EFI_DataItem_ID,ECU_ID,EFI_ECU_ID,DataItemDescriptionAbbreviation,IsNotAccessible,ECUAddress,RequestID)"
				+ " VALUES(686,10,10,'HIDDEN',2,'00',65262)");
			Assert.Equal("90", ecm.ReadDataItem(685));
			Assert.Null(ecm.ReadDataItem(686));
		}

		[Fact]
		public void CanFramesGoOutAndComeInOnTheAdapterTheVehicleHolds()
		{
			Open();
			var sent = new BlockingCollection<CanFrame>();
			var received = new BlockingCollection<CANPacket>();
			SimulatedAdapter.Current.Bus.FrameSent += (f, sender) => sent.Add(f);
			using (CANEngine can = vehicle.OpenCANEngine(1))
			{
				can.PacketReceived += (s, e) => received.Add((CANPacket)e.Data);
				can.Send((short)0x321, 1, 2, 3);
				CanFrame f = Within(sent, x => x.Id == 0x321);
				Assert.Equal(1, f.Bus);
				Assert.Equal(new byte[] { 1, 2, 3 }, f.Data);

				SimulatedAdapter.Current.Bus.Transmit(new CanFrame(1, 0x18FEF100, true, new byte[] { 4, 5 }), 0, this);
				CANPacket p = Within(received, x => x.ExtendedId == 0x18FEF100);
				Assert.Equal(new byte[] { 4, 5 }, p.Payload);
				Assert.Equal(1, p.Packet[0] & 0x0F);
			}
			vehicle.Dispose();
			Assert.Null(vehicle.OpenCANEngine(0));
		}
	}
}

/*
 * Tests the adapter side of the device library against a simulated WinUSB adapter that Rig
 * installs: discovery, connecting an SLDevice, command replies, hardware filters, firmware update
 * and removal. The BufferedData tests use no rig. They call Write on the test thread and Read on a
 * worker task, and use Finishes to tell a blocked Read from one that has returned. The Bluetooth
 * theory also runs without a rig and watches the static EndPoint state-change event. Each test
 * that subscribes to that static event removes its handler in finally, because the event outlives
 * the test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Data;
using PRIVIVAN.DNL2.Core.Devices;
using PRIVIVAN.DNL2.Core.EndPoints;
using PRIVIVAN.Win32.WinUSB.Simulation;
using Xunit;

namespace PRIVIVANDNL2Core.Tests
{
	/// <summary>The adapter jobs: discovery, connection, commands, buffered reads, firmware update.</summary>
	public class DeviceTests
	{
		[Fact]
		public void FindAdapters_GivesConnectionDetailsOfThePluggedAdapter()
		{
			using (var rig = new Rig())
			{
				// Rig installs exactly one simulated adapter, so Assert.Single fails if discovery
				// returns none or duplicates.
				List<EndPointInfo> found = EndPoint.QueryEndPointLocation<ACDMEndPoint>();
				EndPointInfo info = EndPoint.QueryEndPointInfo(typeof(ACDMEndPoint), Assert.Single(found).ConnectionString, new Dictionary<string, string>());

				// The connection string the program keeps for the endpoint is the simulated
				// adapter's device path.
				Assert.Equal(rig.Adapter.DevicePath, info.ConnectionString);
				// The other endpoint type finds nothing, which shows that discovery is filtered by
				// endpoint type and does not list every device.
				Assert.Empty(EndPoint.QueryEndPointLocation<YDMEndPoint>());
			}
		}

		[Fact]
		public void ConnectExchangeCommandDisconnect_ReportsStates()
		{
			using (var rig = new Rig())
			{
				var states = new List<DeviceStateChangedArgs.DeviceState>();
				// The handler is added before Connect so that the Connected transition is also
				// recorded.
				rig.Device.DeviceStateChanged += (s, e) => states.Add(e.State);
				rig.Connect();
				Assert.True(rig.Device.Connected);

				SLDeviceData reply = rig.Device.SetDataLoggingMode(true);

				// The reply is checked by its header command and a single payload byte of 1, which
				// matches the true argument.
				Assert.Equal((SLDeviceCommand)0x44, reply.Header.Command);
				Assert.Equal(new byte[] { 1 }, reply.Payload);
				rig.Device.Disconnect();
				Assert.False(rig.Device.Connected);
				// Exactly two events in this order; an extra Connected or a missing Disconnected
				// fails the test.
				Assert.Equal(new[] { DeviceStateChangedArgs.DeviceState.Connected, DeviceStateChangedArgs.DeviceState.Disconnected }, states.ToArray());
			}
		}

		[Fact]
		public void BufferedData_ReadsReceivedFramesInOrder()
		{
			using (var rig = new Rig().Connect())
			{
				rig.Device.SetHardwareMask(SLDeviceMask.RXM1, 0x12345678, 500);
				rig.Device.SetHardwareFilter(SLDeviceFilter.RXF3, 0, 500);

				// The mask and filter make the adapter report frames. The raw endpoint read of 10
				// bytes expects two five-byte records in the order they were received.
				Assert.Equal(new byte[] { 0, 0, 1, 0x42, 1, 0, 0, 1, 0x43, 1 }, rig.Device._endPoint.Read(10));
			}
		}

		/// <summary>
		/// Bytes(3, 250) gives 250, 251, 252; the byte cast keeps the low 8 bits, so longer runs
		/// wrap past 255 to 0.
		/// </summary>
		static byte[] Bytes(int count, int first)
		{
			return Enumerable.Range(first, count).Select(i => (byte)i).ToArray();
		}

		/// <summary>
		/// True only when task ends before timeout milliseconds. A faulted task also counts as
		/// finished, and the delay task is left to run out.
		/// </summary>
		static async Task<bool> Finishes(Task task, int timeout)
		{
			return await Task.WhenAny(task, Task.Delay(timeout)) == task;
		}

		[Fact]
		public async Task BufferedData_ReadWaitsForBytesNotYetWritten()
		{
			var buffer = new BufferedData();
			buffer.Write(Bytes(1000, 0));
			// Reading the first 1000 bytes in full means the next write starts after a region that
			// has already been consumed.
			buffer.Read(1000);
			buffer.Write(Bytes(10, 1));

			Task<byte[]> read = Task.Run(() => buffer.Read(30));

			// Only 10 of the 30 bytes exist yet, so Read must still be waiting after 300 ms rather
			// than return a short array.
			Assert.False(await Finishes(read, 300));
			buffer.Write(Bytes(20, 11));
			Assert.True(await Finishes(read, 2000));
			// Bytes(10, 1) followed by Bytes(20, 11) gives the values 1 to 30, which is Bytes(30,
			// 1).
			Assert.Equal(Bytes(30, 1), await read);
		}

		[Fact]
		public async Task BufferedData_ReadSpanningThreeBuffers()
		{
			var buffer = new BufferedData();
			for (int i = 0; i < 3; i++)
				buffer.Write(Bytes(1000, i * 1000));

			// 2500 bytes take all of the first two writes and 500 bytes of the third.
			Task<byte[]> read = Task.Run(() => buffer.Read(2500));

			Assert.True(await Finishes(read, 2000));
			Assert.Equal(Bytes(2500, 0), await read);
		}

		[Fact]
		public async Task BufferedData_FullRingKeepsUnreadBytesAndIsRead()
		{
			var buffer = new BufferedData();
			for (int i = 0; i < 3; i++)
				buffer.Write(Bytes(1024, i + 1));
			// This byte arrives after three 1024-byte writes. The read below asks for 3072 bytes
			// and must get the three blocks unchanged, so unread data is not overwritten.
			buffer.Write(new byte[] { 0xEE });

			Task<byte[]> read = Task.Run(() => buffer.Read(3072));

			Assert.True(await Finishes(read, 2000));
			Assert.Equal(Bytes(1024, 1).Concat(Bytes(1024, 2)).Concat(Bytes(1024, 3)).ToArray(), await read);
		}

		[Theory]
		[InlineData(typeof(BrivetiaBluetoothEndPoint))]
		[InlineData(typeof(SolneraBluetoothEndPoint))]
		[InlineData(typeof(RensarenBluetoothEndPoint))]
		public void BluetoothSendFailure_IsThrownAndReportedAsRemoval(Type type)
		{
			// Created by reflection, so each endpoint type in the theory needs a public
			// parameterless constructor.
			var endPoint = (BaseEndPoint)Activator.CreateInstance(type);
			var changes = new List<EndPoint.EndPointStateChangeArg>();
			EndPoint.EndPointStateChangeDelegate onChange = (s, e) => changes.Add(e);
			EndPoint.ListenForStateChanges(type);
			EndPoint.EndPointStateChanged += onChange;
			try
			{
				// no radio here: the adapter is out of range, so the write has no link
				Assert.ThrowsAny<Exception>(() => endPoint.Connect(new EndPointInfo("001122AABBCC", null)));

				// Sending with no link must throw and raise exactly one DeviceRemoval, carrying
				// the connection string given to Connect.
				Assert.ThrowsAny<Exception>(() => endPoint.Send(new byte[] { 1 }));

				var removal = Assert.Single(changes);
				Assert.Equal(EndPoint.EndPointStateChangeReason.DeviceRemoval, removal.Reason);
				Assert.Equal("001122AABBCC", removal.EndPointInformation.ConnectionString);
			}
			finally
			{
				EndPoint.EndPointStateChanged -= onChange;
			}
		}

		[Fact]
		public void UpdateFirmware_WritesImageAndReportsProgress()
		{
			using (var rig = new Rig().Connect())
			{
				// 1300 bytes of i*7 truncated to a byte; because 7 is odd, no value repeats within
				// any 256-byte stretch, so misplaced blocks show up in the comparison.
				byte[] image = Enumerable.Range(0, 1300).Select(i => (byte)(i * 7)).ToArray();
				var reports = new List<UpdateFirmwareProgressArgs>();
				var done = new ManualResetEvent(false);

				// The handler sets done on the first report whose status is not InProgress, and
				// the test then waits on done, so it does not depend on UpdateFirmware having
				// finished when it returns.
				rig.Device.UpdateFirmware(image, (s, e) =>
				{
					reports.Add(e);
					if (e.Status != UpdateFirmwareProgressArgs.UpdateStatus.InProgress)
						done.Set();
				});

				Assert.True(done.WaitOne(20000));
				// 39 and 78 are 512 and 1024 of the 1300 bytes with the fraction dropped, for
				// example 512*100/1300 = 39.38.
				Assert.Equal(new[] { 0, 39, 78, 100 }, reports.Select(r => r.Percent).ToArray());
				Assert.Equal(UpdateFirmwareProgressArgs.UpdateStatus.Successful, reports.Last().Status);
				Assert.Equal(image, rig.Adapter.FirmwareImage);
			}
		}

		[Fact]
		public void SendAndWait_WithoutReply_Throws()
		{
			using (var rig = new Rig().Connect())
			{
				// the adapter's application firmware does not answer WriteData outside the bootloader
				var ex = Assert.Throws<Exception>(() => rig.Device.SendAndWait(SLDeviceCommand.WriteData, new byte[] { 0, 0, 0, 0, 1 }, 200));

				// The outer exception names the command, and the no-response error is kept as
				// InnerException.
				Assert.Contains("WriteData", ex.Message);
				Assert.Contains("No response", ex.InnerException.Message);
			}
		}

		[Fact]
		public void AdapterRemoval_IsReportedAndDisconnects()
		{
			using (var rig = new Rig().Connect())
			{
				var changes = new List<EndPoint.EndPointStateChangeArg>();
				var states = new List<DeviceStateChangedArgs.DeviceState>();
				EndPoint.EndPointStateChangeDelegate onChange = (s, e) => changes.Add(e);
				EndPoint.ListenForStateChanges(typeof(ACDMEndPoint));
				EndPoint.EndPointStateChanged += onChange;
				rig.Device.DeviceStateChanged += (s, e) => states.Add(e.State);
				try
				{
					// Unplugging the simulated adapter; the 300 ms sleep gives the removal notice
					// time to be raised before the asserts.
					rig.Adapter.SetPresent(false);
					Thread.Sleep(300);

					var removal = Assert.Single(changes);
					Assert.Equal(EndPoint.EndPointStateChangeReason.DeviceRemoval, removal.Reason);
					Assert.Equal(rig.Adapter.DevicePath, removal.EndPointInformation.ConnectionString);
					// The event carries the same endpoint instance that the device uses.
					Assert.Same(rig.Device._endPoint, removal.EndPoint);
					// Only Disconnected is expected, because the handler was added after the rig
					// had already connected.
					Assert.Equal(new[] { DeviceStateChangedArgs.DeviceState.Disconnected }, states.ToArray());
					Assert.False(rig.Device._endPoint.Connected);
				}
				finally
				{
					EndPoint.EndPointStateChanged -= onChange;
				}
			}
		}
	}
}

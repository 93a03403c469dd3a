using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Devices;
using PRIVIVAN.DNL2.Core.EndPoints;
using PRIVIVAN.DNL2.Core.Protocols.J1939;
using PRIVIVAN.DNL2.Core.Protocols.Keyword2000;
using PRIVIVAN.Win32.WinUSB.Simulation;
using Xunit;

// one simulated adapter is plugged in at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRIVIVANDNL2Core.Tests
{
	/// <summary>A freshly plugged simulated adapter with the given ECUs, and an SLDevice connected to
	/// it through the ACDM WinUSB endpoint as the program finds it.</summary>
	sealed class Rig : IDisposable
	{
		/// <summary>The tool's J1939 address.</summary>
		public const byte Tool = 0xF9;

		public readonly SimulatedAdapter Adapter = new SimulatedAdapter();
		public readonly SLDevice<ACDMEndPoint> Device = new SLDevice<ACDMEndPoint>();
		/// <summary>Frames the tool put on the bus (the adapter is their sender).</summary>
		public readonly List<CanFrame> FromTool = new List<CanFrame>();

		public Rig(params EcuData[] ecus)
		{
			foreach (var e in ecus)
				Adapter.Bus.AddEcu(e);
			Adapter.Bus.FrameSent += (f, s) => { if (s == Adapter) lock (FromTool) FromTool.Add(f); };
			SimulatedAdapter.Install(Adapter);
		}

		public Rig Connect()
		{
			Device.Connect(EndPoint.QueryEndPointLocation<ACDMEndPoint>()[0]);
			return this;
		}

		/// <summary>A J1939 engine on the device for the ECU at ecu, with Tool claimed.</summary>
		public J1939Engine J1939(byte ecu = 0x00)
		{
			var j = Device.GetProtocolEngine<J1939Engine>(new J1939Engine.EngineStartup(Tool, ecu, BusNumber.Bus0));
			j.ClaimAddress(Tool, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
			return j;
		}

		/// <summary>A KWP2000 engine on the device: tester 0xF1, ECU 0x10.</summary>
		public Keyword2000Engine Kwp(MessageFormat format = MessageFormat.PhysicalAddressing)
		{
			return Device.GetProtocolEngine<Keyword2000Engine>(new Keyword2000Engine.EngineStartup(0xF1, 0x10, format));
		}

		/// <summary>A frame on the bus from another node (not the adapter), as an ECU would send it.</summary>
		public void Inject(uint id, params byte[] data)
		{
			Adapter.Bus.Transmit(new CanFrame(0, id, true, data), 0, this);
		}

		public CanFrame[] Sent(Func<CanFrame, bool> match)
		{
			lock (FromTool)
				return FromTool.Where(match).ToArray();
		}

		public CanFrame WaitFromTool(Func<CanFrame, bool> match, int timeout = 3000)
		{
			int end = Environment.TickCount + timeout;
			while (Environment.TickCount - end < 0)
			{
				lock (FromTool)
					foreach (var f in FromTool)
						if (match(f))
							return f;
				Thread.Sleep(10);
			}
			return null;
		}

		public void Dispose()
		{
			Device.Disconnect();
			SimulatedAdapter.Install(null);
		}

		public static EcuData Engine()
		{
			var d = new EcuData { Name = "engine", J1939Address = 0x00, KwpAddress = 0x10 };
			d.Pgns[0xFEE5] = new byte[] { 0x10, 0x27, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF };
			d.Pgns[0xFEEC] = EcuData.Bytes("ascii:1FUJGLDR12LM12345");
			return d;
		}
	}
}

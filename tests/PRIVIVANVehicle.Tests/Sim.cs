using System.IO;
using System.Linq;
using NLog;
using PRIVIVAN.Data;
using PRIVIVAN.Tests;
using PRIVIVAN.Win32.WinUSB.Simulation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRIVIVANVehicle.Tests
{
	using PRIVIVAN.Tool;

	/// <summary>The sample engine: a database built from the shipped Schema.sql and the sample rows (stubs/SampleDatabase/SampleEngine.sql:
	/// vehicle 100, ECU 10 at J1939 address 0), and the engine ECU of the sample simulated adapter file (stubs/PRIVIVAN.Win32/SimulatedEcus.sample.json).</summary>
	public static class Sim
	{
		public static readonly Logger Log = LogManager.GetLogger("test");

		/// <summary>The database, with moreSql run after its rows.</summary>
		public static IDataLayer Database(string moreSql = "")
		{
			return DataLayer.Create<Brivetia_EFI_DataLayer_DB3>(Log, SchemaDb.Create(File.ReadAllText("SampleEngine.sql") + moreSql), null, "en-US", "metric");
		}

		/// <summary>The engine ECU: identification, coolant 90 °C, engine speed 800 rpm, 500 h, P0117 (SPN 110/FMI 4) active with the amber lamp
		/// and two freeze frames, P0217 previously active, identification fields at 0x1000-0x1039, histograms 1-4, output test and reset spaces.</summary>
		public static EcuData Engine()
		{
			return EcuData.LoadFile("SimulatedEcus.sample.json").Single();
		}

		/// <summary>Plugs in a new simulated adapter with the given ECUs and returns a connected tool.</summary>
		public static PRIVIVANTool Tool(params EcuData[] ecus)
		{
			var adapter = new SimulatedAdapter();
			foreach (EcuData e in ecus)
				adapter.Bus.AddEcu(e);
			SimulatedAdapter.Install(adapter);
			var tool = new PRIVIVANTool(Log);
			tool.Start("NET", "");
			return tool;
		}
	}
}

using NLog;
using PRIVIVAN.Data;
using PRIVIVAN.Tests;
using PRIVIVAN.Win32.WinUSB.Simulation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRIVIVANVehicle.Tests
{
	using PRIVIVAN.Tool;

	/// <summary>A database built from the shipped Schema.sql with one engine (vehicle 100, ECU 10 at J1939 address 0),
	/// and a simulated adapter whose engine ECU answers from the EcuData built here.</summary>
	public static class Sim
	{
		public static readonly Logger Log = LogManager.GetLogger("test");

		const string Rows = @"
INSERT INTO Language(TagName,TagString,Description) VALUES('ECU_ENGINE','Engine Controller','Engine Controller'),
 ('TC_P0117','Coolant sensor low','Coolant sensor low'),('ID_SERIAL','Serial Number','Serial Number'),('ID_CAL','Calibration','Calibration');
INSERT INTO EFI_Application(EFI_Application_ID,ECUDescriptionAbbreviation) VALUES(1,'ECU_ENGINE');
INSERT INTO EFI_ECU(EFI_ECU_ID,EFI_Vehicle_ID,Application_ID,ECUInstanceDescriptionTag,ECUInstanceStartAddress,ECUInstanceDataLength,ECUInstanceDisplayMethod)
 VALUES(10,100,1,'ECU_ENGINE',NULL,NULL,NULL),(20,100,1,'ID_SERIAL','1000',10,'ascii'),(21,100,1,'ID_CAL','1010',4,'hex|decimal');
INSERT INTO EFI_Vehicle(EFI_Vehicle_ID,EFI_ECU_ID,ECUTypeTag,ProductLine,ModelYear,Model,MfgPartNum,ReleaseLevel,IsDefault) VALUES(100,10,'Cummins','PL','2016','M100','SPEC-77',4,1);
INSERT INTO EFI_DataItem(EFI_DataItem_ID,ECU_ID,EFI_ECU_ID,EFI_Vehicle_ID,DataItemDescriptionAbbreviation,DataItemAdditionalInformation,DataItemUnits,UnitsToBeConvertedTagString,IsNotAccessible,ECUAddress,RequestID)
 VALUES(685,10,10,NULL,'COOLANT_TEMP','Coolant Temperature','degc','degf',0,'00',65262),
 (9001,20,10,100,'PublicSerialNumberIDTagName',NULL,NULL,NULL,0,'00',NULL),(9002,21,10,100,'CAL_ID',NULL,NULL,NULL,0,'00',NULL);
INSERT INTO EFI_DataLabel(EFI_DataLabel_ID,IoMsgStartOffset,IoMsgBitLength) VALUES(1,0,8);
INSERT INTO EFI_DataItemInputSignal(DataItem_ID,EFI_DataItem_ID,ECU_ID,EFI_DataLabel_ID) VALUES(685,685,10,1);
INSERT INTO EFI_UnitsByEFI_Unit(UnitsPropertiesID,UnitsTagString) VALUES(1,'degc'),(2,'degf');
INSERT INTO EFI_UnitsConversion(FromUnitsID,ToUnitsID,ScaleValue,Offset) VALUES(1,2,1.8,32);
INSERT INTO EFI_CodeByEcuApplication(EFI_CodeByApp_ID,ID,Application_ID,Code,ConversionType,SPN,FMI) VALUES(500,'1',1,'P0117',1,110,4);
INSERT INTO DescriptionSource(DescriptionSourceID,SourceTag) VALUES(1,'TC_P0117');
INSERT INTO EFI_CodeSetByVehicle(EFI_CodeByApp_ID,Vehicle_ID,CodeDescSrc_ID) VALUES(500,100,1);";

		/// <summary>The database, with moreSql run after its rows.</summary>
		public static IDataLayer Database(string moreSql = "")
		{
			return DataLayer.Create<Brivetia_EFI_DataLayer_DB3>(Log, SchemaDb.Create(Rows + moreSql), null, "en-US", "metric");
		}

		/// <summary>The engine ECU: identification, coolant 90 °C, 1000 h, code SPN 110/FMI 4 active with the red lamp and two freeze frames,
		/// identification fields at 0x1000/0x1010, histogram 1, output test and reset spaces.</summary>
		public static EcuData Engine()
		{
			var e = new EcuData { Name = "engine", J1939Address = 0 };
			e.Pgns[0xFEEB] = EcuData.Bytes("ascii:BRIV*M100*SN12345*1*");
			e.Pgns[0xFDC5] = EcuData.Bytes("ascii:SPEC-77*SN12345*ENGINE*1*");
			e.Pgns[0xFEEE] = EcuData.Bytes("5A FF FF FF FF FF FF FF");
			e.Pgns[0xFEE5] = EcuData.Bytes("20 4E 00 00 FF FF FF FF");
			e.Pgns[0xFDB7] = EcuData.Bytes("05 6E 00 04 01 50 05 6E 00 04 02 64");
			e.ActiveDtcs.Add(new Dtc(110, 4, 1));
			e.Lamps = new byte[] { 0x10, 0xFF };
			e.MapMemory(0x1000, EcuData.Bytes("ascii:SN12345\0\0\0"));
			e.MapMemory(0x1010, EcuData.Bytes("01 02 03 04"));
			var histogram = new byte[28];
			for (int i = 0; i < 28; i++)
				histogram[i] = (byte)i;
			e.MapMemory(0x010001, histogram);
			e.MapMemory(0x0202AD, new byte[6]);
			e.MapMemory(0x030001, new byte[1]);
			return e;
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

/*
 * Builds one shared SQLite database from Schema.sql plus the fixed rows below and opens a
 * DataLayer on it, which the data-layer tests share through Dl. The static constructor runs once,
 * on first use of the class, and sets ConnectionString before Open reads it. Open can be called
 * again with another UI culture to get a second layer on the same file. Every text lookup goes
 * through KeyResources, so a test sees the resource key in brackets instead of any translated
 * text.
 */
using System.Resources;
using NLog;
using PRIVIVAN.Data;

namespace PRIVIVAN.Tests
{
	/// <summary>One small database built from the shipped Schema.sql, opened as the program opens it</summary>
	static class TestDb
	{
		/// <summary>
		/// Points at a temporary file that SchemaDb deletes on process exit or domain unload, so
		/// rows written by one test stay visible to later tests in the same run.
		/// </summary>
		public static readonly string ConnectionString;
		/// <summary>
		/// Opened with "en-US"; test classes copy this one instance, so they all share the same
		/// layer and database.
		/// </summary>
		public static readonly DataLayer Dl;

		/// <summary>Answers every resource key with "[key]" so a test can see which text was asked for</summary>
		sealed class KeyResources : ResourceManager
		{
			/// <summary>
			/// GetString("const_NoDataAvailable") gives "[const_NoDataAvailable]", the value
			/// ErrorPathTests expects for a code that has no detail text.
			/// </summary>
			public override string GetString(string name) { return "[" + name + "]"; }
		}

		/// <summary>
		/// Appended after Schema.sql and run as one batch by a single ExecuteNonQuery, so each
		/// VALUES list must match its table's column count and order; only Lookup is created here.
		/// The tests rely on some rows on purpose: the text 'x' in numeric columns, the NULL second
		/// column of vehicle 104, two code rows for P0777, and two enum rows with raw value 0 for
		/// item 1000.
		/// </summary>
		const string Rows = @"
INSERT INTO Language VALUES('T_HELLO','Hello','x'),('T_EMPTY','','x'),('EFI_SPEED','Speed','Engine speed'),
 ('EFI_TEMP','Temp','Coolant temp'),('APP_ECM','ECM','Engine control module'),('ECU_DESC','x','Engine ECU'),
 ('ECU_STAT','x','Active'),('FAIL_1','Sensor high','Sensor high circuit'),('EFI_ENUM_OFF','x','Off'),
 ('EFI_ENUM_ON','x','On'),('TST_FAIL','Fan failed','x'),('TST_DESC','Runs the fan','x'),('TST_NAME','Fan test','x'),
 ('EFI_OUT_FAN','x','Fan on');
INSERT INTO EFI_Resources VALUES('RES_ECM','ecm.png','ICONDATA');
INSERT INTO EFI_Application VALUES(10,'APP_ECM','RES_ECM','RES_ECM'),(11,'APP_ECM','RES_NONE','RES_NONE');
INSERT INTO EFI_ECUInstanceStatusTable VALUES(1,'Primary');
INSERT INTO EFI_ECU VALUES(1,100,10,'ECU_DESC','ECU_STAT',1,'0x20',4,'hex|decimal'),
 (2,101,10,'NOTAG',NULL,9,'0x30','abc','dec'),(3,101,'x',NULL,NULL,NULL,NULL,NULL,NULL);
INSERT INTO EFI_Vehicle VALUES(100,1,'ECM_TYPE','PL1','2016','V158157','S100','BR',4,1,'http://127.0.0.1/m100','e100.png'),
 (101,2,'T2','PL1','2017','V158203','S101','BR',4,1,'http://127.0.0.1/m101','e101.png'),
 (102,2,'T2','PL2','2018','X200','S102','BR',3,1,'',''),
 (104,NULL,'T4','PL1','2016','V158999','S104','BR',4,0,'','');
INSERT INTO EFI_VehicleCalibrationExpirationDate VALUES(100,'2020-01-01'),(101,'2030-01-01'),(102,'2020-01-01'),(104,'2020-01-01');
INSERT INTO Mfgnumbycarb VALUES('S100','V158157');
INSERT INTO EFI_CodeByEcuApplication VALUES(500,'1001',10,'P0123',1,110,3),(501,'1002',10,'P0456',0,NULL,NULL),
 (502,'1003',10,'P0777',1,190,2),(503,'1004',10,'P0777',1,190,2);
INSERT INTO DescriptionSource VALUES(700,'FAIL_1',NULL,0),(701,'EFI_OUT_FAN',5,0),(702,'EFI_OUT_HIDDEN',6,1);
INSERT INTO EFI_CodeSetByVehicle VALUES(500,100,700);
INSERT INTO CodeSetLocationOverride VALUES(500,-1,-1,0,NULL,'http://127.0.0.1/p0123.png'),
 (500,100,-1,1,NULL,'http://127.0.0.1/p0123-manual.png'),
 (501,-1,-1,0,NULL,'http://127.0.0.1/a.png'),(501,100,-1,0,NULL,'http://127.0.0.1/b.png');
INSERT INTO EFI_DataItem VALUES(1000,1000,1,1,100,10,'SPEED',NULL,'EFI_SPEED','','rpm',1,'rpm',7,0,1,'18',61444),
 (1001,1001,1,1,100,10,'TEMP',NULL,'EFI_TEMP','info','degc',2,'degc',8,0,0,'18',65262),
 (1002,1002,1,1,100,10,'SECRET',NULL,'NOTAG','more','kpa',NULL,NULL,NULL,3,1,'18',65263),
 (1003,1003,2,2,101,10,'OTHER',NULL,'NOTAG2','',NULL,NULL,NULL,NULL,0,1,'zz',65262),
 (1004,1004,9,9,999,11,'NORES',NULL,'NOTAG3','',NULL,NULL,NULL,NULL,0,0,'18',NULL);
INSERT INTO EFI_DataLabel VALUES(1,0,4);
INSERT INTO EFI_DataItemInputSignal VALUES(1001,1001,1,1);
INSERT INTO EFI_VehicleHistoricalData VALUES(1000,1,1,1569,1),(1001,1,0,1569,1);
INSERT INTO Units VALUES('rpm');
INSERT INTO EFI_UnitsByEFI_Unit VALUES(1,'degc'),(2,'degf'),(3,'kpa'),(4,'psi');
INSERT INTO EFI_UnitsConversion VALUES(1,2,1.8,32),(3,4,0.145,'x');
INSERT INTO EFI_DetailedDataEnum VALUES(1001,0,'EFI_ENUM_OFF'),(1001,1,'EFI_ENUM_ON'),(1001,2,'NO_LANG'),
 (1000,0,'EFI_ENUM_OFF'),(1000,0,'EFI_ENUM_ON');
INSERT INTO OutputStateTest VALUES(300,100,'B','TST_FAIL','TST_DESC','TST_NAME',0,NULL),(301,100,'A','TST_FAIL','TST_DESC','TST_NAME',3,NULL),
 (302,100,'C','','TST_DESC','TST_NAME',0,NULL),(303,100,'D','TST_FAIL','TST_DESC','TST_NAME',0,5);
INSERT INTO EFI_CommandSource VALUES(1,'Brivetia_TEST');
INSERT INTO EFI_ControllerModeBySource VALUES(100,1,0);
INSERT INTO OutputStateTestCmd VALUES(400,300,1000,5,2,10,20,500,1000),(401,300,1001,NULL,1,0,1,100,200),(402,300,1000,6,3,0,0,0,0);
CREATE TABLE Lookup (RawData REAL, PhysicalData REAL);
INSERT INTO Lookup VALUES(10,100),(20,200);";

		/// <summary>
		/// Creating the database must come before Open, because Open passes ConnectionString to the
		/// layer.
		/// </summary>
		static TestDb()
		{
			ConnectionString = SchemaDb.Create(Rows);
			Dl = Open("en-US");
		}

		/// <summary>
		/// Each call makes a new layer on the same file. The result of Create is cast to DataLayer,
		/// so the type argument must yield one or the cast throws InvalidCastException.
		/// </summary>
		public static DataLayer Open(string uiculture)
		{
			return (DataLayer)DataLayer.Create<Brivetia_EFI_DataLayer_DB3>(LogManager.GetLogger("test"), ConnectionString, new KeyResources(), uiculture, "degF");
		}
	}
}

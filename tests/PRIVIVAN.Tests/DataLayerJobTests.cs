/*
 * These tests check each query method of the data layer against the shared test database. Results
 * come back either as single values or as object arrays per row. The expected arrays spell out
 * each row's shape and element types, because Assert.Equal compares the elements with Equals: a
 * boxed long and a boxed int with the same number do not match. Where the order of results is not
 * part of the contract, a test sorts before comparing. Otherwise the order shown is what the
 * method returns.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PRIVIVAN.Data;
using Xunit;

namespace PRIVIVAN.Tests
{
	/// <summary>One test per job of the data layer, through Brivetia_EFI_DataLayer_DB3 as the program creates it</summary>
	public class DataLayerJobTests
	{
		readonly DataLayer dl = TestDb.Dl;

		/// <summary>
		/// Casts the first column of each row to long. It suits only methods whose id column comes
		/// back as a long, and any other type would throw.
		/// </summary>
		static List<long> Ids(List<object[]> rows) { return rows.Select(r => (long)r[0]).ToList(); }

		[Fact]
		public void OpensByConnectionStringAndRunsAQuery()
		{
			// A layer opened here sees the same four vehicles. A query that matches nothing gives
			// an empty list, not null.
			DataLayer fresh = TestDb.Open("en-US");
			Assert.Equal(new object[] { 4L }, fresh.Query("select count(*) from EFI_Vehicle").Single());
			Assert.Empty(fresh.Query("select * from EFI_Vehicle where EFI_Vehicle_ID=-5"));
		}

		[Fact]
		public void LanguageTagAndDescription()
		{
			Assert.Equal("Hello", dl.GetDescriptionByTagName("T_HELLO", "n"));
			// An empty description and an unknown tag both fall back to the default passed in. An
			// unsupported culture, such as de-AT, falls back to en-US.
			Assert.Equal("n", dl.GetDescriptionByTagName("T_EMPTY", "n"));
			Assert.Equal("n", dl.GetDescriptionByTagName("NONE", "n"));
			Assert.Equal("fr-FR", TestDb.Open("fr-FR").GetLanguage());
			Assert.Equal("en-US", TestDb.Open("de-AT").GetLanguage());
		}

		[Fact]
		public void TroubleCodes()
		{
			// SPN 110 with FMI 3 under ECU application 10 maps to P0123. The reverse lookup gives
			// the two numbers as strings in a dictionary.
			Assert.Equal("P0123", dl.GetTroubleCodeFromSPNFMI(110, 3, 10));
			Assert.Equal(new Dictionary<string, string> { { "SPN", "110" }, { "FMI", "3" } }, dl.GetSPNFMIFromCode(10, "P0123"));
			Assert.Equal("P0456", dl.GetTroubleCodeFromCodeNumber("1002"));
			Assert.Equal(500, dl.GetTroubleCodeId("P0123", 10));
			Assert.Equal("Sensor high", dl.GetTroubleCodeDescription("P0123", 10, 100));
			Assert.Equal("Sensor high", dl.GetTroubleCodeDetailDescription(500, 100));
			Assert.Equal("http://127.0.0.1/p0123.png", dl.GetURLDTC("P0123", 100));
			Assert.Equal("http://127.0.0.1/p0123-manual.png", dl.GetURLBDTC("P0123", 100));
			// The full code list carries a longer description than the one
			// GetTroubleCodeDescription returns for the same code.
			Assert.Equal(new object[] { 500L, "P0123", "Sensor high circuit" }, dl.GetAllTroubleCodes().Single());
		}

		[Fact]
		public void DataItemsForEcusAndAccessLevel()
		{
			// At level 0 item 1001 comes before 1000. At level 3 a third item appears, and its
			// untranslated tags come back as the tag text itself.
			Assert.Equal(new object[] { 1001L, "Coolant temp", "Coolant temp", "Coolant temp" }, dl.GetAllDataItems(1, 0)[0]);
			Assert.Equal(new List<long> { 1001, 1000 }, Ids(dl.GetAllDataItems(1, 0)));
			Assert.Equal(new object[] { 1002L, "kpa", "NOTAG", "more" }, dl.GetAllDataItems(1, 3)[2]);
			// ECU ids go in as an ArrayList of ints, and the result is sorted before comparing
			// because its order is not fixed.
			Assert.Equal(new[] { 1000, 1001, 1003 }, dl.GetAllDataItemsForECUs(new ArrayList { 1, 2 }, 0).OrderBy(i => i));
			Assert.Equal(new[] { 1000, 1002, 1003 }, dl.GetDefaultDataItemsForECUs(new ArrayList { 1, 2 }, 3).OrderBy(i => i));
			Assert.Equal(new List<int> { 1000, 1001, 1002 }, dl.GetAllDataItemsForVehicle(1, 3));
			Assert.Equal(new List<int> { 1000 }, dl.GetDefaultDataItemsForVehicle(1, 0));
			Assert.Equal(new List<long> { 1001 }, Ids(dl.GetAllFreezeFrameItems(1, 0)));
			Assert.Equal(new object[] { 1000L, "Engine speed", "Engine speed", "Engine speed" }, dl.GetAllHistoricalDataItems(1, 0).Single());
			// The result keeps one slot per requested id: unknown id 9999 gives null at index 1
			// instead of being skipped.
			List<object[]> items = dl.GetDataItems(new List<int> { 1003, 9999 });
			Assert.Equal(new object[] { 1003L, "-", "NOTAG2", "NOTAG2" }, items[0]);
			Assert.Null(items[1]);
			Assert.Equal("SPEED", dl.GetFieldForDataItem("DataItemName", 1000));
			Assert.Equal("ICONDATA", dl.GetECUIconFromDataItemId(1000));
		}

		[Fact]
		public void EnumsKeepOnlyTranslatedValues()
		{
			// Enum values without a translation are dropped from the dictionary.
			Assert.Equal(new Dictionary<int, string> { { 0, "Off" }, { 1, "On" } }, dl.GetAllEnums(1001));
		}

		/// <summary>
		/// With rows (10,100) and (20,200), raw 15 gives 100 + (15 - 10) × (200 - 100) / (20 - 10)
		/// = 150. Below the first row the line starts at (0,0), so 5 gives 50. Above the last row
		/// the result is 0. The comparison uses 9 decimal places.
		/// </summary>
		[Theory]
		[InlineData(15, 150.0)] // between rows (10,100) and (20,200)
		[InlineData(5, 50.0)]   // below the first row: line from (0,0)
		[InlineData(25, 0.0)]   // above the last row
		public void TableLookupInterpolates(int raw, double expected)
		{
			Assert.Equal(expected, dl.GetDataItemTableLookupValue("Lookup", raw), 9);
		}

		[Fact]
		public void UnitConversionFollowsUnits()
		{
			Assert.Equal("degF", dl.Units);
			// The unit names match regardless of case, and 100 °C converts to 100 × 9 / 5 + 32 =
			// 212 °F.
			Assert.Equal(212m, dl.UnitConvert(100m, "DegC", dl.Units));
			Assert.Equal(0m, dl.UnitConvert(100m, "degf", "degc")); // no pair: 0, not the input
			Assert.Equal(new object[] { "rpm", 7L }, dl.DataItemsMapToUnits(1000).Single());
		}

		[Fact]
		public void OutputTestsAndCommands()
		{
			// These rows hold ints rather than longs. At level 3 two tests come back, 301 before
			// 300.
			Assert.Equal(new object[] { "Fan failed", "Runs the fan", 300, "Fan test", "TST_FAIL" }, dl.GetTests(100, 0).Single());
			Assert.Equal(new object[] { 301, 300 }, dl.GetTests(100, 3).Select(t => t[2]));
			// Commands come back ordered by their last value (1, then 2), not by id. A command
			// without a name gives an empty string.
			List<object[]> cmds = dl.GetAllTestCommands(300);
			Assert.Equal(2, cmds.Count);
			Assert.Equal(new object[] { 401, "", 1001, 0, 1, 100, 1 }, cmds[0]);
			Assert.Equal(new object[] { 400, "Fan on", 1000, 10, 20, 500, 2 }, cmds[1]);
			Assert.Equal(new object[] { 10, 20, 1000, 500 }, dl.GetOutputStateTestParams(400));
		}

		[Fact]
		public void VehicleCatalogue()
		{
			// release level 4 and calibration expiring before the date
			Assert.Equal(new object[] { "PL1", 100L, "2016", "V158157", "BR" }, dl.GetAllVehiclesSorted(4, "2025-01-01").Single());
			// A later date lets vehicle 101 in as well as 100.
			Assert.Equal(new object[] { 100L, 101L }, dl.GetAllVehiclesSorted(4, "2031-01-01").Select(r => r[1]));
			Assert.Equal("100", dl.GetVehicleIdFromModelNumberAndSpec("V158157", "S100"));
			Assert.Equal(new long[] { 100, 101, 104 }, Ids(dl.GetVehicleIdsFromModelNumberStartsWith("V158")).OrderBy(i => i));
			Assert.Equal("V158157", dl.GetModelNumberFromMfgNum("S100"));
			Assert.Equal(101, dl.GetVehicleIdFromMfgNum("S101"));
			Assert.Equal("V158157", dl.GetModelFromVehicleId(100, 4));
			// At level 3 the model is hidden, but the vehicle's address is still returned.
			Assert.Null(dl.GetModelFromVehicleId(100, 3));
			Assert.Equal("http://127.0.0.1/m100", dl.GetURLFromVehicleId(100, 3));
			Assert.Equal(100, dl.GetVehicleId("PL1", "2016", "V158157", 4, "BR"));
			Assert.Equal(new List<string> { "2016", "2017" }, dl.GetAllModelYears(4, "BR"));
			Assert.Equal(new List<string> { "PL1" }, dl.GetAllProductLines(4, "BR"));
			Assert.Equal(new object[] { "V158203", 101 }, dl.GetModels("PL1", "2017", 4, "BR").Single());
			Assert.True(dl.IsAValidModelNumber("X200"));
		}

		[Fact]
		public void EcusOfAVehicle()
		{
			Assert.Equal(new object[] { 1L, "Engine control module", 1L }, dl.GetECUsFromVehicleId(100).Single());
			// An id of -1 lists every ECU.
			Assert.Equal(new List<long> { 1, 2 }, Ids(dl.GetECUsFromVehicleId(-1)));
			Assert.Equal(1, dl.GetPrimaryEcuId(100));
			Assert.Equal(10, dl.GetECUApplicationIdFromECUId(1));
			Assert.Equal("Engine control module", dl.GetECUApplicationDescription(1));
			Assert.Equal("ecm.png", dl.GetECUApplicationIconFilename(1));
			Assert.Equal(new object[] { 1L, "Engine control module", 1L }, dl.GetECUFromId(1));
			Assert.Equal("ECM_TYPE", dl.GetECUTypeTag(1));
			// The address is read as hex, so "18" gives 1 × 16 + 8 = 24.
			Assert.Equal(24, dl.GetCanId(1)); // ECUAddress '18' is hex
		}

		[Fact]
		public void EcuIdentificationDefinitions()
		{
			Assert.Equal(new object[] { 1L, 100L, 10L, "Engine ECU", "Active", "0x20", 4L, "hex|decimal", "Primary" }, dl.GetEcuIdRow(1));
			// A tag without a translation gives "Invalid Tag Applied" in both text columns.
			Assert.Equal(new object[] { 2L, 101L, 10L, "Invalid Tag Applied", "Invalid Tag Applied", "0x30", 0L, "dec", "Error" }, dl.GetEcuIdRow(2));
			Assert.Equal(new object[] { 1L, "Engine ECU", 1L }, dl.GetEcuInfo(1));
			// These lookups take 0 and a where clause that picks ECU 1.
			Assert.Equal("0x20", dl.GetEcuIdFieldIndex(0, "EFI_ECU_ID=1"));
			Assert.Equal(4, dl.GetEcuIdDataLength(0, "EFI_ECU_ID=1"));
			Assert.Equal("hex|decimal", dl.GetEcuIdDisplayAsFunction(0, "EFI_ECU_ID=1"));
			Assert.Equal(new object[] { 1L }, dl.GetAllECUID_Ids(100).Single());
			Assert.Equal(new List<long> { 1001, 1000, 1002 }, Ids(dl.GetAllECUIDItems(1, 0)));
			// Level 0 returns every item, while a level above 0 returns only items of exactly that
			// level.
			Assert.Equal(new List<long> { 1002 }, Ids(dl.GetAllECUIDItems(1, 3))); // a level > 0 matches exactly
			Assert.Equal(new List<long> { 1001 }, Ids(dl.GetVINAndModelNumberECUIDItems(1, 0)));
		}

		[Fact]
		public void RequestIdToDataItemMaps()
		{
			// The two maps are inverses for item 1000, and 61444 also finds the item's full row.
			Assert.Equal(61444, dl.RequestIDForDataItemsId(1000));
			Assert.Equal(1000, dl.DataItemsIdForRequestID(61444));
			Assert.Equal(new object[] { 1000L, "Engine speed", "EFI_SPEED", "Engine speed" }, dl.GetDataItems(61444).Single());
		}
	}
}

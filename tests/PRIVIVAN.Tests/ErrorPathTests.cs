using System;
using System.Collections.Generic;
using PRIVIVAN.Data;
using Xunit;

namespace PRIVIVAN.Tests
{
	/// <summary>What the lookups the jobs rest on give when no row, several rows or an unparsable value is found</summary>
	public class ErrorPathTests
	{
		readonly DataLayer dl = TestDb.Dl;

		[Fact]
		public void NoRow()
		{
			Assert.Null(dl.GetDataItem(9999));
			Assert.Null(dl.GetDataItems(12345));
			Assert.Null(dl.GetECUsFromVehicleId(999));
			Assert.Null(dl.GetECUFromId(999));
			Assert.Null(dl.GetECUApplicationDescription(3));
			Assert.Null(dl.GetECUIconFromDataItemId(1004)); // application without a resource row
			Assert.Null(dl.GetTroubleCodeFromCodeNumber("none"));
			Assert.Equal(0, dl.GetPrimaryEcuId(999));
			Assert.Equal(0, dl.GetCanId(999));
			Assert.Equal(0, dl.GetTroubleCodeId("NONE", 10));
			Assert.Equal(0, dl.GetVehicleIdFromMfgNum("none"));
			Assert.Equal(0, dl.DataItemsIdForRequestID(1));
			Assert.Equal(0, dl.RequestIDForDataItemsId(9999));
			Assert.Equal("", dl.GetURLBDTC("P0123", 101));
			Assert.Equal("", dl.GetTroubleCodeFromSPNFMI(1, 1, 10));
			Assert.Empty(dl.GetSPNFMIFromCode(10, "P0456")); // code without SPN/FMI
			Assert.Equal("[const_NoDataAvailable]", dl.GetTroubleCodeDetailDescription(500, 999));
			Assert.Equal(new object[4], dl.GetOutputStateTestParams(999));
			Assert.Empty(dl.GetAllDataItemsForECUs(new System.Collections.ArrayList(), 0));
			Assert.Throws<ArgumentOutOfRangeException>(() => dl.GetEcuIdRow(999));
		}

		[Fact]
		public void SeveralRows()
		{
			Assert.Equal("", dl.GetURLDTC("P0456", 100)); // vehicle row and generic row
			Assert.Equal(0, dl.GetTroubleCodeId("P0777", 10));
			Assert.Equal("", dl.GetTroubleCodeFromSPNFMI(190, 2, 10));
			Assert.Empty(dl.GetSPNFMIFromCode(10, "P0777"));
			Assert.Null(dl.GetECUTypeTag(2)); // two vehicles share ECU 2
			Assert.Equal(0, dl.GetVehicleId("PL1", "2016", "V158%", 4, "BR"));
			Assert.Equal(1001, dl.DataItemsIdForRequestID(65262)); // first row
			Assert.Equal(new[] { 0 }, dl.GetAllEnums(1000).Keys); // two enum rows with one raw value
		}

		[Fact]
		public void UnparsableValue()
		{
			Assert.Equal(0, dl.GetCanId(2)); // ECUAddress 'zz' is no hex number
			Assert.Equal(0, dl.GetPrimaryEcuId(104)); // NULL primary ECU
			// text in an INTEGER or REAL column reads as 0
			Assert.Equal(0, dl.GetEcuIdDataLength(0, "EFI_ECU_ID=2"));
			Assert.Equal(0, dl.GetECUApplicationIdFromECUId(3));
			Assert.Equal(1.45m, dl.UnitConvert(10m, "kPa", "PSI")); // offset 'x': scale only
		}
	}
}

using System.Collections;
using System.Collections.Generic;
using System.Resources;
using NLog;

namespace PRIVIVAN.Data
{
	/// <summary>Public view of a data layer, as returned by DataLayer.Create&lt;T&gt;</summary>
	public interface IDataLayer
	{
		ResourceManager ResourceManager { get; set; }
		Logger Logger { get; set; }
		string Units { get; set; }
		List<object[]> Query(string query);
		string GetDescriptionByTagName(string descriptiontag, string nametag);
		int GetECUApplicationIdFromECUId(int ecuid);
		string GetECUApplicationDescription(int ecuid);
		string GetECUApplicationIconFilename(int ecuid);
		string GetTroubleCodeFromCodeNumber(string codeNumber);
		int GetTroubleCodeId(string dtc, int ecuid);
		string GetTroubleCodeFromSPNFMI(int spn, int fmi, int ecuid);
		Dictionary<string, string> GetSPNFMIFromCode(int ecuid, string code);
		string GetTroubleCodeDescription(string dtc, int ecuid, int vehicleid);
		string GetTroubleCodeDetailDescription(int tcid, int vehicleid);
		string GetConditionsDTC(string code, int vehicleid);
		string GetRecoveryDTC(string code, int vehicleid);
		string GetURLDTC(string code, int vehicleid);
		string GetURLBDTC(string code, int vehicleid);
		List<object[]> GetAllDataItems(int ecuid, int accesslevel);
		List<object[]> GetAllFreezeFrameItems(int ecuid, int accesslevel);
		List<object[]> GetAllHistoricalDataItems(int ecuid, int accesslevel);
		string GetECUIconFromDataItemId(int dataitemid);
		List<int> GetAllDataItemsForVehicle(int vehicleid, int accesslevel);
		List<int> GetDefaultDataItemsForVehicle(int vehicleid, int accesslevel);
		List<int> GetAllDataItemsForECUs(ArrayList ecus, int accesslevel);
		List<int> GetDefaultDataItemsForECUs(ArrayList ecus, int accesslevel);
		object[] GetDataItem(int id);
		List<object[]> GetDataItems(List<int> items);
		double GetDataItemTableLookupValue(string field, int val);
		string GetFieldForDataItem(string field, int id);
		List<string> GetAllModelYears(int vehiclereleaselevel, string brand);
		List<string> GetModelYears(string productline, int vehiclereleaselevel, string brand);
		List<string> GetProductLinesForYear(string year, int vehiclereleaselevel, string brand);
		List<string> GetAllProductLines(int vehiclereleaselevel, string brand);
		List<object[]> GetModels(string productline, string modelyear, int vehiclereleaselevel, string brand);
		List<object[]> GetTests(int vehicleid, int accesslevel);
		List<object[]> GetAllTestCommands(int outputstatetestid);
		object[] GetOutputStateTestParams(int cmdid);
		string GetURLFromVehicleId(int vehicleid, int vehiclereleaselevel);
		string GetModelFromVehicleId(int vehicleid, int vehiclereleaselevel);
		string GetModelNumberFromMfgNum(string mfgnum);
		string GetVehicleIdFromModelNumberAndSpec(string model, string spec);
		string GetModelYearFromVehicleId(int vehicleid, int vehiclereleaselevel);
		string GetProductLineFromVehicleId(int vehicleid, int vehiclereleaselevel);
		bool IsAValidModelNumber(string model);
		bool IsACurrentEPSCalibration(string calchecksum);
		int GetVehicleIdFromMfgNum(string mfgnum);
		List<object[]> GetVehicleIdsFromModelNumberStartsWith(string m);
		string GetImagePathFromVehicleId(int vehicleid, int vehiclereleaselevel);
		int GetVehicleId(string productline, string modelyear, string model, int vehiclereleaselevel, string brand);
		List<object[]> GetECUsFromVehicleId(int vehicleid);
		object[] GetECUFromId(int id);
		string GetECUTypeTag(int id);
		List<object[]> GetAllScaleConversions();
		List<object[]> GetAllUnitConversions();
		List<object[]> GetVINAndModelNumberECUIDItems(int ecuid, int accesslevel);
		List<object[]> GetAllECUIDItems(int ecuid, int accesslevel);
		List<object[]> GetAllECUID_Ids(int ecuid);
		List<object[]> GetAllTroubleCodes();
		List<object[]> GetAllVehiclesSorted(int vehiclereleaselevel, string expirationdate);
		string GetLanguageTableName();
		string GetLanguage();
		List<object[]> DataItemsMapToUnits(int dataitemid);
		decimal UnitConvert(decimal preconvertvalue, string fromUnits, string toUnits);
		Dictionary<int, string> GetAllEnums(int dataitemid);
		Dictionary<int, string> GetAllFreezeFrameEnums(int dataitemid);
		int GetServiceLampDataItemId(int ecu);
		int GetCanId(int ecuid);
		int GetPrimaryEcuId(int vehicleId);
		int GetEnhancedAccessForVehicleId(int vehicleId);
		string GetEcuIdFieldIndex(int ecu, string fieldnametag);
		int GetEcuIdDataLength(int ecu, string fieldnametag);
		string GetEcuIdDisplayAsFunction(int ecu, string fieldnametag);
		object[] GetEcuIdRow(int id);
		object[] GetEcuInfo(int id);
		List<int> VehicleShouldBeInGroups(int vehicleId);
		List<int> VehicleIsInGroups(int ecuid, string fieldname, string fieldvalue);
		bool VehicleHasProcedureMapping(int vehicleId, string procedure);
		bool VehicleSupportsProcedure(int vehicleId, string procedure);
		string[] GetManualsForVehicle(int vehicleid, string document_type);
		List<object[]> GetDataItems(int address);
		int RequestIDForDataItemsId(int from);
		int DataItemsIdForRequestID(int from);
		string FentanexSoftwareId(int moduleid, string key);
		bool UpdateFentanexSoftwareId(int moduleid, string key, string filename);
		List<object[]> InjectorGroupForVehicleId(int vehicleId);
		bool InjectorPartNumberIsInGroup(string injectorpartnumber, string injectorgroupnumber);
	}
}

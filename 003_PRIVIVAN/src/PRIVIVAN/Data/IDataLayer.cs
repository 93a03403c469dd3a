/*
 * An interface of lookups against the program's definition data, keyed by ECU, vehicle, data item
 * and trouble code ids, with row results as lists of object arrays. ECUBase reads data item rows
 * as [id, default unit, name, description]. It passes the application id from
 * GetECUApplicationIdFromECUId, not the ECU id, to the trouble code lookups.
 */
using System.Collections;
using System.Collections.Generic;

namespace PRIVIVAN.Data
{
	/// <summary>Public view of a data layer, as returned by DataLayer.Create&lt;T&gt;: the members the program and the vehicle library call</summary>
	public interface IDataLayer
	{
		string Units { get; set; }
		string GetDescriptionByTagName(string descriptiontag, string nametag);
		/// <summary>
		/// ECUBase keeps the result as its application id; 0 there makes it skip all trouble code
		/// lookups.
		/// </summary>
		int GetECUApplicationIdFromECUId(int ecuid);
		int GetTroubleCodeId(string dtc, int ecuid);
		/// <summary>
		/// ECUBase treats a null or empty result as no known code and falls back to "SPN n FMI m".
		/// </summary>
		string GetTroubleCodeFromSPNFMI(int spn, int fmi, int ecuid);
		/// <summary>
		/// ECUBase expects "SPN" and "FMI" keys with decimal number texts, and takes a missing
		/// "SPN" key as no match.
		/// </summary>
		Dictionary<string, string> GetSPNFMIFromCode(int ecuid, string code);
		string GetTroubleCodeDescription(string dtc, int ecuid, int vehicleid);
		string GetTroubleCodeDetailDescription(int tcid, int vehicleid);
		string GetURLDTC(string code, int vehicleid);
		string GetURLBDTC(string code, int vehicleid);
		/// <summary>
		/// ECUBase reads each row as [id, default unit, name, description], with the id convertible
		/// by Convert.ToInt32.
		/// </summary>
		List<object[]> GetAllDataItems(int ecuid, int accesslevel);
		List<object[]> GetAllFreezeFrameItems(int ecuid, int accesslevel);
		List<int> GetAllDataItemsForECUs(ArrayList ecus, int accesslevel);
		object[] GetDataItem(int id);
		/// <summary>
		/// The value comes back as text; ECUBase parses the "RequestID" field as an int and reads
		/// the "DataItemDescriptionAbbreviation" field as the name tag.
		/// </summary>
		string GetFieldForDataItem(string field, int id);
		List<object[]> GetTests(int vehicleid, int accesslevel);
		List<object[]> GetAllTestCommands(int outputstatetestid);
		string GetURLFromVehicleId(int vehicleid, int vehiclereleaselevel);
		string GetModelFromVehicleId(int vehicleid, int vehiclereleaselevel);
		string GetVehicleIdFromModelNumberAndSpec(string model, string spec);
		List<object[]> GetVehicleIdsFromModelNumberStartsWith(string m);
		List<object[]> GetECUsFromVehicleId(int vehicleid);
		string GetECUTypeTag(int id);
		List<object[]> GetAllECUID_Ids(int ecuid);
		List<object[]> GetAllECUIDItems(int ecuid, int accesslevel);
		List<object[]> GetAllVehiclesSorted(int vehiclereleaselevel, string expirationdate);
		string GetImagePathFromVehicleId(int vehicleid, int vehiclereleaselevel);
		string GetLanguage();
		List<object[]> DataItemsMapToUnits(int dataitemid);
		decimal UnitConvert(decimal preconvertvalue, string fromUnits, string toUnits);
		/// <summary>
		/// ECUBase looks up decoded raw values in this map and shows the text instead of the number
		/// when a key matches.
		/// </summary>
		Dictionary<int, string> GetAllEnums(int dataitemid);
		int GetCanId(int ecuid);
		int GetPrimaryEcuId(int vehicleId);
		object[] GetEcuIdRow(int id);
		int DataItemsIdForRequestID(int from);
		/// <summary>Rows of any query (plug-in modules' database query)</summary>
		List<object[]> Query(string query);
		/// <summary>Rows of a query whose ? placeholders take the values as parameters</summary>
		List<object[]> Query(string query, params object[] values);
	}
}

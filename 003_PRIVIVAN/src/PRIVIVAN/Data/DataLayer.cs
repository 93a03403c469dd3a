using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using System.Resources;

using NLog;

namespace PRIVIVAN.Data
{
	/// <summary>
	/// Abstract base class defines the interface to the database
	/// </summary>
	public abstract class DataLayer : IDataLayer
	{
		#region Member Variables
		///<summary>Connection to the database</summary>
		protected IDbConnection _connection;
		///<summary>String used to open database connections</summary>
		protected string _connectionString;
		///<summary>Used to provide access to ResourceLanguageTable for dynamically translateable strings</summary>
		protected ResourceManager _resourcemanager;
		///<summary>Current UIC</summary>
		protected string _uiculture;
		///<summary>Nlog logger</summary>
		protected Logger _logger;
		///<summary>Default units to return on queries</summary>
		protected string _units;
		#endregion

		#region Helper Functions

		#region Setters[<seealso cref="GetOpenConnection"/>]
		///<summary>Get an open connection to the database</summary>
		///<param name="connectionString"></param>
		///<returns></returns>
		protected abstract IDbConnection GetOpenConnection(string connectionString);
		#endregion

		#region Getters
		///<summary>Gets a desc by tagname</summary>
		///<param name="descriptiontag"></param>
		///<param name="nametag"></param>
		///<returns></returns>
		public abstract string GetDescriptionByTagName(string descriptiontag, string nametag);
		#endregion

		#endregion

		#region ECU Table Support
		/// <summary>
		/// Gets a uniquely identifying value associated with a particular ecu type.
		/// </summary>
		/// <remarks>This is now pulled from the ecu table rather than being hared coded.</remarks>
		/// <param name="ecuid">An number that refers to a particular ecuid as stored in the ecu table.</param>
		/// <returns></returns>
		public abstract int GetECUApplicationIdFromECUId(int ecuid);
		#endregion

		#region EcuApplication Table Support
		/// <summary>
		/// Gets the description of the ECU from the database.
		/// </summary>
		/// <param name="ecuid"></param>
		/// <returns></returns>
		public abstract string GetECUApplicationDescription(int ecuid);

		/// <summary>
		/// Gets the icon associated with an ECU.
		/// </summary>
		/// <param name="ecuid"></param>
		/// <returns></returns>
		public abstract string GetECUApplicationIconFilename(int ecuid);
		#endregion

		#region TroubleCode Support

		/// <summary>
		/// Gets a trouble code table code name from its code number.
		/// </summary>
		/// <param name="codeNumber"></param>
		/// <returns></returns>
		public abstract string GetTroubleCodeFromCodeNumber(string codeNumber);
		#endregion

		#region TroubleCodes Support

		/// <summary>
		/// Gets the troubleid for a given dtc and ecu.
		/// </summary>
		/// <param name="dtc"></param>
		/// <param name="ecuid"></param>
		/// <returns></returns>
		public abstract int GetTroubleCodeId(string dtc, int ecuid);

		/// <summary>
		/// Gets a trouble code given the spn and fmi.
		/// </summary>
		/// <param name="spn"></param>
		/// <param name="fmi"></param>
		/// <param name="ecuid"></param>
		/// <returns></returns>
		public abstract string GetTroubleCodeFromSPNFMI(int spn, int fmi, int ecuid);

		/// <summary>
		/// Gets all the spns from a given code.
		/// </summary>
		/// <param name="ecuid"></param>
		/// <param name="code"></param>
		/// <returns></returns>
		public abstract Dictionary<string, string> GetSPNFMIFromCode(int ecuid, string code);
		#endregion

		#region TroubleCodesDetail Support
		/// <summary>
		/// Gets the text description of a trouble code.
		/// </summary>
		/// <param name="dtc"></param>
		/// <param name="ecuid"></param>
		/// <param name="vehicleid"></param>
		/// <returns></returns>
		public abstract string GetTroubleCodeDescription(string dtc, int ecuid, int vehicleid);

		/// <summary>
		/// Gets the detail text description for a trouble code.
		/// </summary>
		/// <param name="tcid"></param>
		/// <param name="vehicleid"></param>
		/// <returns></returns>
		public abstract string GetTroubleCodeDetailDescription(int tcid, int vehicleid);

		/// <summary>
		/// Gets the details including the conditions, recovery, and detection of a trouble code.
		/// </summary>
		/// <param name="code"></param>
		/// <param name="vehicleid"></param>
		/// <returns></returns>
		public abstract string GetConditionsDTC(string code, int vehicleid);

		/// <summary>
		/// Gets the recovery for a certain trouble code
		/// </summary>
		/// <param name="code"></param>
		/// <param name="vehicleid"></param>
		/// <returns></returns>
		public abstract string GetRecoveryDTC(string code, int vehicleid);

		/// <summary>
		/// Gets the url from the trouble code.
		/// </summary>
		/// <param name="code"></param>
		/// <param name="vehicleid"></param>
		/// <returns></returns>
		public abstract string GetURLDTC(string code, int vehicleid);

		/// <summary>
		/// Gets the url for the trouble code.
		/// </summary>
		/// <param name="code"></param>
		/// <param name="vehicleid"></param>
		/// <returns></returns>
		public abstract string GetURLBDTC(string code, int vehicleid);
		#endregion

		#region DataItems Support

		/// <summary>
		/// Gets all the data items for a specific ecu and accesslevel.
		/// </summary>
		/// <param name="ecuid"></param>
		/// <param name="accesslevel"></param>
		/// <returns></returns>
		public abstract List<object[]> GetAllDataItems(int ecuid, int accesslevel);

		/// <summary>
		/// Get all the freezeframe items for a specific ecu at an accesslevel.
		/// </summary>
		/// <param name="ecuid"></param>
		/// <param name="accesslevel"></param>
		/// <returns></returns>
		public abstract List<object[]> GetAllFreezeFrameItems(int ecuid, int accesslevel);

		/// <summary>
		/// Get all historical data items for a particular ecu at an accesslevel.
		/// </summary>
		/// <param name="ecuid"></param>
		/// <param name="accesslevel"></param>
		/// <returns></returns>
		public abstract List<object[]> GetAllHistoricalDataItems(int ecuid, int accesslevel);

		/// <summary>
		/// Returns the icon file path that is associated with an ecu given a dataitemid
		/// </summary>
		/// <param name="dataitemid"></param>
		/// <returns></returns>
		public abstract string GetECUIconFromDataItemId(int dataitemid);

		/// <summary>
		/// Gets the data item ids for a specific vehicleid and access level.
		/// </summary>
		/// <param name="vehicleid"></param>
		/// <param name="accesslevel"></param>
		/// <returns>A list of dataitem ids</returns>
		public abstract List<int> GetAllDataItemsForVehicle(int vehicleid, int accesslevel);

		/// <summary>
		/// Gets the default data item ids for a vehicle.
		/// </summary>
		/// <param name="vehicleid"></param>
		/// <param name="accesslevel"></param>
		/// <returns></returns>
		public abstract List<int> GetDefaultDataItemsForVehicle(int vehicleid, int accesslevel);

		/// <summary>
		/// Gets all the dataitem ids for a list of ECUs and an access level.
		/// </summary>
		/// <param name="ecus"></param>
		/// <param name="accesslevel"></param>
		/// <returns></returns>
		public abstract List<int> GetAllDataItemsForECUs(ArrayList ecus, int accesslevel);

		/// <summary>
		/// Gets all default data item ids for ecus at an access level.
		/// </summary>
		/// <param name="ecus"></param>
		/// <param name="accesslevel"></param>
		/// <returns></returns>
		public abstract List<int> GetDefaultDataItemsForECUs(ArrayList ecus, int accesslevel);

		/// <summary>
		/// Gets a results which contains all the pertinent fields for a single data item.
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public abstract object[] GetDataItem(int id);

		/// <summary>
		/// Gets the dataitems in the form of a list based on a list of ids.
		/// </summary>
		/// <param name="items"></param>
		/// <returns></returns>
		public abstract List<object[]> GetDataItems(List<int> items);

		/// <summary>
		/// Gets the table value for a data item.
		/// </summary>
		/// <param name="field"></param>
		/// <param name="val"></param>
		/// <returns></returns>
		public abstract double GetDataItemTableLookupValue(string field, int val);

		/// <summary>
		/// Gets the value of a field for a data item.
		/// </summary>
		/// <param name="field"></param>
		/// <param name="id"></param>
		/// <returns></returns>
		public abstract string GetFieldForDataItem(string field, int id);
		#endregion

		#region Vehicles Table Support

		/// <summary>
		/// Gets all model years for vehicles.
		/// </summary>
		/// <param name="vehiclereleaselevel"></param>
		/// <param name="brand"></param>
		/// <returns></returns>
		public abstract List<string> GetAllModelYears(int vehiclereleaselevel, string brand);

		/// <summary>
		/// Gets a list of model years from a product line
		/// </summary>
		/// <param name="productline"></param>
		/// <param name="vehiclereleaselevel"></param>
		/// <param name="brand"></param>
		/// <returns></returns>
		public abstract List<string> GetModelYears(string productline, int vehiclereleaselevel, string brand);

		/// <summary>
		/// Gets the product lines for a given year.
		/// </summary>
		/// <param name="year"></param>
		/// <param name="vehiclereleaselevel"></param>
		/// <param name="brand"></param>
		/// <returns></returns>
		public abstract List<string> GetProductLinesForYear(string year, int vehiclereleaselevel, string brand);

		/// <summary>
		/// Gets all the product lines.
		/// </summary>
		/// <param name="vehiclereleaselevel"></param>
		/// <param name="brand"></param>
		/// <returns></returns>
		public abstract List<string> GetAllProductLines(int vehiclereleaselevel, string brand);

		/// <summary>
		/// Gets all the models for a product line and model year.
		/// </summary>
		/// <param name="productline"></param>
		/// <param name="modelyear"></param>
		/// <param name="vehiclereleaselevel"></param>
		/// <param name="brand"></param>
		/// <returns></returns>
		public abstract List<object[]> GetModels(string productline, string modelyear, int vehiclereleaselevel, string brand);
		#endregion

		#region OutputStateTests Support

		/// <summary>
		/// Gets a list of all tests that are supported by the vehicleid vehicle and are at the accesslevel.
		/// </summary>
		/// <param name="vehicleid"></param>
		/// <param name="accesslevel"></param>
		/// <returns></returns>
		public abstract List<object[]> GetTests(int vehicleid, int accesslevel);
		#endregion

		#region TestCommands Support

		/// <summary>
		/// Get all TestCommands from the database.
		/// </summary>
		/// <param name="outputstatetestid"></param>
		/// <returns></returns>
		public abstract List<object[]> GetAllTestCommands(int outputstatetestid);

		/// <summary>
		/// Gets to output test parameters from the database.
		/// </summary>
		/// <param name="cmdid"></param>
		/// <returns></returns>
		public abstract object[] GetOutputStateTestParams(int cmdid);
		#endregion

		#region Vehicle Table Support

		/// <summary>
		/// Gets the url for a vehicle.
		/// </summary>
		/// <param name="vehicleid"></param>
		/// <param name="vehiclereleaselevel"></param>
		/// <returns></returns>
		public abstract string GetURLFromVehicleId(int vehicleid, int vehiclereleaselevel);

		/// <summary>
		/// Gets a model number for a vehicle.
		/// </summary>
		/// <param name="vehicleid"></param>
		/// <param name="vehiclereleaselevel"></param>
		/// <returns></returns>
		public abstract string GetModelFromVehicleId(int vehicleid, int vehiclereleaselevel);

		/// <summary>
		/// Converts a manufacturing number and returns the model number.
		/// </summary>
		/// <param name="mfgnum"></param>
		/// <returns></returns>
		public abstract string GetModelNumberFromMfgNum(string mfgnum);

		/// <summary>
		/// Gets the vehicleid from a model number and spec.
		/// </summary>
		/// <param name="model"></param>
		/// <param name="spec"></param>
		/// <returns></returns>
		public abstract string GetVehicleIdFromModelNumberAndSpec(string model, string spec);

		/// <summary>
		/// Gets the model year associated with a particular vehicleid.
		/// </summary>
		/// <param name="vehicleid"></param>
		/// <param name="vehiclereleaselevel"></param>
		/// <returns></returns>
		public abstract string GetModelYearFromVehicleId(int vehicleid, int vehiclereleaselevel);

		/// <summary>
		/// Gets the product line associated with a vehicleid.
		/// </summary>
		/// <param name="vehicleid"></param>
		/// <param name="vehiclereleaselevel"></param>
		/// <returns></returns>
		public abstract string GetProductLineFromVehicleId(int vehicleid, int vehiclereleaselevel);

		/// <summary>
		/// Gets whether or not the model is valid.
		/// </summary>
		/// <param name="model"></param>
		/// <returns></returns>
		public abstract bool IsAValidModelNumber(string model);

		/// <summary>
		/// Determines whether a calibration is a valid calibration checksum.
		/// </summary>
		/// <param name="calchecksum"></param>
		/// <returns></returns>
		public abstract bool IsACurrentEPSCalibration(string calchecksum);

		/// <summary>
		/// Gets a vehicleid from a manufacturing number.
		/// </summary>
		/// <param name="mfgnum"></param>
		/// <returns></returns>
		public abstract int GetVehicleIdFromMfgNum(string mfgnum);

		/// <summary>
		/// Get the vehicleids that the model number starts with.
		/// </summary>
		/// <param name="m"></param>
		/// <returns></returns>
		public abstract List<object[]> GetVehicleIdsFromModelNumberStartsWith(string m);

		/// <summary>
		/// Gets the relative image path to a vehicleid.
		/// </summary>
		/// <param name="vehicleid"></param>
		/// <param name="vehiclereleaselevel"></param>
		/// <returns></returns>
		public abstract string GetImagePathFromVehicleId(int vehicleid, int vehiclereleaselevel);

		/// <summary>
		/// Gets the vehicleid of a specific vehicle considering productline, year, model, accesslevel, and brand.
		/// </summary>
		/// <param name="productline"></param>
		/// <param name="modelyear"></param>
		/// <param name="model"></param>
		/// <param name="vehiclereleaselevel"></param>
		/// <param name="brand"></param>
		/// <returns></returns>
		public abstract int GetVehicleId(string productline, string modelyear, string model, int vehiclereleaselevel, string brand);
		#endregion

		#region VehicleEcu Table Support

		/// <summary>
		/// Get the ecus that are in a particular vehicle.
		/// </summary>
		/// <param name="vehicleid"></param>
		/// <returns>A vehicleid, vehicleecuid, and the ecuid.</returns>
		public abstract List<object[]> GetECUsFromVehicleId(int vehicleid);
		#endregion

		#region ECU Support

		/// <summary>
		/// Gets the ecu row in which the ecu id matches the id.
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public abstract object[] GetECUFromId(int id);

		/// <summary>
		/// Gets the ecu type associated with an ecu.
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public abstract string GetECUTypeTag(int id);
		#endregion

		#region Units Table Support

		/// <summary>
		/// Gets all scale conversions
		/// </summary>
		/// <returns></returns>
		public abstract List<object[]> GetAllScaleConversions();

		/// <summary>
		/// Gets all unit conversions.
		/// </summary>
		/// <returns></returns>
		public abstract List<object[]> GetAllUnitConversions();
		#endregion

		#region User Extentsions
		#region VINAndModelNumberECUID Table Support
		///<summary>
		///Get items from the VINAndModelNumberECU map table. The rows returned by the query are ordered firt by vehicleecuid and then by the accesslevel in descending order.
		///</summary>
		///<param name="ecuid"></param>
		///<param name="accesslevel"></param>
		///<returns>
		///A resultset in which the ordering is as follows:
		///orderid, shortname, longname, vehicleecuid, ecudatabuswireid, dataitemid, accesslevel
		///</returns>
		public abstract List<object[]> GetVINAndModelNumberECUIDItems(int ecuid, int accesslevel);
		#endregion

		#region ECUID Table Support

		/// <summary>
		/// Gets all the information for a specific ECU id.
		/// </summary>
		/// <param name="ecuid"></param>
		/// <param name="accesslevel"></param>
		/// <returns></returns>
		public abstract List<object[]> GetAllECUIDItems(int ecuid, int accesslevel);

		/// <summary>
		/// Gets all ids for a specific ecuid.
		/// </summary>
		/// <param name="ecuid">EcuId</param>
		/// <returns>ID, EcuId, FieldNameTag, FieldIndex, DataLength, DisplayMethodName, DataType</returns>
		public abstract List<object[]> GetAllECUID_Ids(int ecuid);
		#endregion

		#region TroubleCodes Table Support

		/// <summary>
		/// Gets all the trouble codes.
		/// </summary>
		/// <returns>troubleids, codes, policycode</returns>
		public abstract List<object[]> GetAllTroubleCodes();
		#endregion

		#region Vehicles Table Support

		/// <summary>
		/// Gets all the vehicles from the table and sort them specifically by productline, year desc, body type, make, model.
		/// </summary>
		/// <param name="vehiclereleaselevel"></param>
		/// <param name="expirationdate"></param>
		/// <returns>Results with the following column order: ProductLine, ModelYear, Model, VehicleReleaseLevel, VehicleID, BodyType, Brand</returns>
		public abstract List<object[]> GetAllVehiclesSorted(int vehiclereleaselevel, string expirationdate);
		#endregion

		#region Language Table Support

		/// <summary>
		/// Returns the language table that should be currently used by derived datalayers.
		/// </summary>
		/// <returns></returns>
		public abstract string GetLanguageTableName();

		/// <summary>
		/// Gets the currently used language for the system.
		/// </summary>
		/// <returns></returns>
		public abstract string GetLanguage();
		#endregion

		#region DataItemsMapToUnits Support

		/// <summary>
		/// Gets the all DataItemsMapToUnits with regards to dataitemids.
		/// </summary>
		/// <param name="dataitemid"></param>
		/// <returns></returns>
		public abstract List<object[]> DataItemsMapToUnits(int dataitemid);
		#endregion

		#region Conversion Support

		/// <summary>
		/// Converts a value from one unit to another.
		/// </summary>
		/// <param name="preconvertvalue"></param>
		/// <param name="fromUnits"></param>
		/// <param name="toUnits"></param>
		/// <returns></returns>
		public abstract decimal UnitConvert(decimal preconvertvalue, string fromUnits, string toUnits);
		#endregion

		#region DataItemEnums Support

		/// <summary>
		/// Gets all the enumeration values for a particular dataitem.
		/// </summary>
		/// <param name="dataitemid"></param>
		/// <returns></returns>
		public abstract Dictionary<int, string> GetAllEnums(int dataitemid);

		/// <summary>
		/// Gets all the enumerations for a particular freezeframe.
		/// </summary>
		/// <param name="dataitemid"></param>
		/// <returns></returns>
		public abstract Dictionary<int, string> GetAllFreezeFrameEnums(int dataitemid);
		#endregion

		#region All EcuIDs
		/// <summary>
		/// Gets the dataitemid for the service lamp.
		/// </summary>
		/// <param name="ecu"></param>
		/// <returns></returns>
		public abstract int GetServiceLampDataItemId(int ecu);

		/// <summary>
		/// Gets the can id that is associated with an ecu id.
		/// </summary>
		/// <param name="ecuid"></param>
		/// <returns></returns>
		public abstract int GetCanId(int ecuid);
		#endregion

		#region Vehicle Support
		/// <summary>
		/// Gets the primary ecu id for a vehicle.
		/// </summary>
		/// <param name="vehicleId"></param>
		/// <returns></returns>
		public abstract int GetPrimaryEcuId(int vehicleId);

		/// <summary>
		/// Gets the enhanced access for a specific vehicle.
		/// </summary>
		/// <param name="vehicleId"></param>
		/// <returns></returns>
		public abstract int GetEnhancedAccessForVehicleId(int vehicleId);
		#endregion

		#region EcuId Support

		/// <summary>
		/// Gets the ECUId table field index.
		/// </summary>
		/// <param name="ecu"></param>
		/// <param name="fieldnametag"></param>
		/// <returns></returns>
		public abstract string GetEcuIdFieldIndex(int ecu, string fieldnametag);

		/// <summary>
		/// Gets the ECUId table DataLength field.
		/// </summary>
		/// <param name="ecu"></param>
		/// <param name="fieldnametag"></param>
		/// <returns></returns>
		public abstract int GetEcuIdDataLength(int ecu, string fieldnametag);

		/// <summary>
		/// Gets the ECUId table DisplayAsFunction field.
		/// </summary>
		/// <param name="ecu"></param>
		/// <param name="fieldnametag"></param>
		/// <returns></returns>
		public abstract string GetEcuIdDisplayAsFunction(int ecu, string fieldnametag);

		/// <summary>
		/// Gets an entire row on the ECUId based upon ECUId.ID = id
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public abstract object[] GetEcuIdRow(int id);
		#endregion

		#region ECU Support
		/// <summary>
		/// Gets information about an ECU based upon ECU.ID = id
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public abstract object[] GetEcuInfo(int id);
		#endregion

		#region FieldValueToVehicleGroupECUIDVehicleID Support
		/// <summary>
		/// Gets the a collection of groupids that this vehicle should be in.
		/// </summary>
		/// <param name="vehicleId"></param>
		/// <returns></returns>
		public abstract List<int> VehicleShouldBeInGroups(int vehicleId);

		/// <summary>
		/// Gets all the groups that this vehicle is in from this specific ecu, fieldname, and fieldvalue.
		/// </summary>
		/// <param name="ecuid"></param>
		/// <param name="fieldname"></param>
		/// <param name="fieldvalue"></param>
		/// <returns></returns>
		public abstract List<int> VehicleIsInGroups(int ecuid, string fieldname, string fieldvalue);
		#endregion

		#region Important!

		///<summary>
		///This function determines whether a vehicle can run a particular procedure.
		///It looks first in the VehicleProcedureMap to see if that particular vehicle is allowed to run procedure "n".
		///If the VehicleProcedureMap doesn't have the vehcile+procedure combination listed then it looks in the 
		///VehicleProcedureGroup. If any of the groups to which that vehicle belongs, permit the vehicle to run 
		///procedure "n" the function will return true.
		///</summary>
		///<param name="vehicleId"></param>
		///<param name="procedure"></param>
		///<returns></returns>
		public abstract bool VehicleHasProcedureMapping(int vehicleId, string procedure);

		/// <summary>
		/// Takes the same vehicle id and procedure name as VehicleHasProcedureMapping, but the
		/// lookup it performs is left entirely to the derived data layer.
		/// </summary>
		public abstract bool VehicleSupportsProcedure(int vehicleId, string procedure);

		/// <summary>
		/// Gets the appropriate manual files for this particular vehicle.
		/// </summary>
		/// <param name="vehicleid"></param>
		/// <param name="document_type"></param>
		/// <returns></returns>
		public abstract string[] GetManualsForVehicle(int vehicleid, string document_type);
		#endregion

		#region ECUCommands table
		/// <summary>
		/// This function returns a list of data items that can be accessed at a particular address.
		/// </summary>
		/// <param name="address"></param>
		/// <returns></returns>
		public abstract List<object[]> GetDataItems(int address);
		#endregion

		#region moved from DLEPS
		/// <summary>
		/// This fuction gets the RequestId for the passed in DataItemID.
		/// </summary>
		/// <param name="from"></param>
		/// <returns></returns>
		public abstract int RequestIDForDataItemsId(int from);

		/// <summary>
		/// This function gets the DataItemid for the passed in requestid.
		/// </summary>
		/// <param name="from"></param>
		/// <returns></returns>
		public abstract int DataItemsIdForRequestID(int from);
		#endregion

		#region FentanexSoftware Table

		/// <summary>
		/// Looks up a Fentanex software id for a module by a string key. The storage and matching
		/// rules belong to the derived class.
		/// </summary>
		public abstract string FentanexSoftwareId(int moduleid, string key);

		/// <summary>
		/// Records a filename for the given module and key. The bool result reports the outcome to
		/// the caller.
		/// </summary>
		public abstract bool UpdateFentanexSoftwareId(int moduleid, string key, string filename);
		#endregion

		#region InjectorGroup Extention

		/// <summary>
		/// Returns raw rows for the vehicle's injector groups, one value array per row, in the
		/// column order chosen by the derived query.
		/// </summary>
		public abstract List<object[]> InjectorGroupForVehicleId(int vehicleId);

		/// <summary>
		/// Reports whether an injector part number belongs to the given injector group number. Both
		/// are compared as strings.
		/// </summary>
		public abstract bool InjectorPartNumberIsInGroup(string injectorpartnumber, string injectorgroupnumber);
		#endregion
		#endregion

		/// <summary>
		/// Prevents the default constructor from being called.
		/// </summary>
		protected DataLayer() { }

		#region Properties
		/// <summary>
		/// Gets a boolean value indicating whether the database connection is open or not.
		/// </summary>
		protected bool IsConnected
		{
			get
			{
				// The null test must come first. The && short-circuits, so State is never read on
				// a null connection. Any state other than Open, such as Closed or Broken, counts
				// as not connected.
				return _connection != null && _connection.State == ConnectionState.Open;
			}
		}

		/// <summary>
		/// Connection string to connect to the database.
		/// </summary>
		protected string ConnectionString { get { return _connectionString; } set { _connectionString = value; } }

		/// <summary>
		/// Gets the resource manager which will be used to pull the language tags from the ResourceLanguageTable.
		/// </summary>
		public ResourceManager ResourceManager { get { return _resourcemanager; } set { _resourcemanager = value; } }

		/// <summary>
		/// Gets the uiculture (e.g. en-US) format which defines which region and language we are using.
		/// </summary>
		protected string UICulture { get { return _uiculture; } set { _uiculture = value; } }

		/// <summary>
		/// Gets the NLog logger.
		/// </summary>
		public Logger Logger { get { return _logger; } set { _logger = value; } }

		/// <summary>
		/// Gets the default units that we should be returning fields queries with.
		/// </summary>
		public string Units { get { return _units; } set { _units = value; } }
		
		#endregion

		#region Implementation
		#region Base Methods
		/// <summary>
		/// Creates a useable instance of this DataLayer.
		/// </summary>
		/// <param name="logger"></param>
		/// <param name="connectionString"></param>
		/// <param name="rm"></param>
		/// <param name="uiculture"></param>
		/// <param name="units"></param>
		/// <returns></returns>
		public static IDataLayer Create<T>(Logger logger, string connectionString, ResourceManager rm, string uiculture, string units) where T : DataLayer, new()
		{
			// The new() constraint lets any derived layer with a public parameterless constructor
			// be built here, even though the base constructor is protected.
			DataLayer layer = new T();
			layer.Logger = logger;
			layer.ResourceManager = rm;
			layer.UICulture = uiculture;
			// Only the string is stored at this point. No connection is opened until Query first
			// needs one.
			layer.ConnectionString = connectionString;
			layer.Units = units;

			// Callers receive only the IDataLayer view. The protected members set above stay
			// reachable only from inside the hierarchy.
			return layer;
		}

		/// <summary>
		/// Executes any query that you desire which will return rows.
		/// </summary>
		/// <param name="query"></param>
		/// <returns></returns>
		public List<object[]> Query(string query)
		{
			return Query(query, new object[0]);
		}

		/// <summary>
		/// Executes a query whose ? placeholders take the given values, in order, as parameters.
		/// </summary>
		public List<object[]> Query(string query, params object[] values)
		{
			// Every Query on one instance shares the single _connection field. The lock makes one
			// call at a time check, reopen and read through it. Two threads can therefore not both
			// replace the connection at once.
			lock (this)
			{
				try
				{
					List<object[]> results = new List<object[]>();

					// A layer fresh from Create has no connection yet, so the first Query opens
					// one lazily using the stored connection string.
					if (_connection == null)
					{
						_connection = GetOpenConnection(ConnectionString);
					}

					// A connection that exists but is no longer Open, for example Closed or
					// Broken, is replaced with a new one. If the first branch just returned an
					// open connection, this branch is skipped. A newly created layer therefore
					// opens exactly once.
					if (!IsConnected)
					{
						_connection = GetOpenConnection(ConnectionString);
					}

					// The command is built from whichever connection survived the two checks
					// above, so it always targets the current _connection.
					using IDbCommand cmd = _connection.CreateCommand();
					// The text runs exactly as given; its values are bound as parameters.
					cmd.CommandText = query;
					foreach (object value in values)
					{
						IDbDataParameter parameter = cmd.CreateParameter();
						parameter.Value = value;
						cmd.Parameters.Add(parameter);
					}
					cmd.Connection = _connection;

					// A statement that yields no rows leaves Read false on the first call, and the
					// method then returns an empty list, never null.
					using IDataReader rd = cmd.ExecuteReader();
					while (rd.Read())
					{
						// Each row gets its own array sized to the column count. A three-column
						// select yields object[3] per row, with values in select order. Rows
						// therefore never share storage.
						object[] record = new object[rd.FieldCount];
						// GetValues copies every column of the current row into the array.
						// Database nulls arrive as DBNull.Value, not as null.
						rd.GetValues(record);
						results.Add(record);
					}

					// Rows keep the order in which the reader produced them, so any sorting must
					// come from the query itself.
					return results;
				}
				catch (System.Exception)
				{
					// A bare throw passes the original exception and its stack trace unchanged to
					// the caller. A failure to open or execute surfaces there.
					throw;
				}
			}
		}
		#endregion
		#endregion
	}
}

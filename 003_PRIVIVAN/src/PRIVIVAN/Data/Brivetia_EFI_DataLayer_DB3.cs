using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace PRIVIVAN.Data
{
	/// <summary>
	/// DataAccess Object to access the EFI DataLayer database
	/// </summary>

	public class Brivetia_EFI_DataLayer_DB3 : DataLayer
	{
		//-------------------------------------------------------------------------------
		// Constructor(s)

		public Brivetia_EFI_DataLayer_DB3()
			: base()
		{
		}

		//-------------------------------------------------------------------------------
		// Public Methods

        /// <summary>
        /// Get the Description associated with the tag due to a language tag in
        /// Language.Description tag record that matches the selected UICulture
        /// otherwise return the nametag
        /// </summary>
        /// <param name="descriptiontag"></param>
        /// <param name="nametag"></param>
        /// <returns></returns>
        public override string GetDescriptionByTagName(string descriptiontag, string nametag)
        {
            string result = null;
            GetLanguageTableName();
            string sql = $"select TagString,'' from Language where TagName='{SqlEscape(descriptiontag)}'";

            foreach (object[] row in Query(sql))
            {
                // With several matching rows the last one wins. An empty TagString falls back to
                // nametag.
                result = row[0].ToString() == "" ? nametag : row[0].ToString();
            }
            // No matching Language row returns nametag, so the result is null only when nametag is
            // null.
            if (result == null)
            {
                result = nametag;
            }
            return result;
        }

		/// <summary>
		/// Returns the ECU.ECUApplicationID for a given ecu id
		/// </summary>
		/// <param name="ecuid"></param>
		/// <returns></returns>
		public override int GetECUApplicationIdFromECUId(int ecuid)
		{
			int ecuapplicationid = 0;
			string sql = string.Format("SELECT Application_ID FROM EFI_ECU WHERE EFI_ECU_ID={0}", ecuid);
			List<object[]> r = Query(sql);
			// Zero or several rows, or an unparsable value, all return 0.
			if (r.Count == 1)
			{
				int.TryParse(r[0][0].ToString(), out ecuapplicationid);
			}
			return ecuapplicationid;
		}

        /// <summary>
        /// Returns the ECU Application Description of the ECUID
        /// </summary>
        /// <param name="ecuid"></param>
        /// <returns></returns>
        public override string GetECUApplicationDescription(int ecuid)
        {
            string ecutypetag = null;
            GetLanguageTableName();
            string sql =
           "select Language.Description, EFI_Application.ECUDescriptionAbbreviation, AppIconResource.ResourceValue" +
           " from Language join EFI_Application on Language.TagName=EFI_Application.ECUDescriptionAbbreviation" +
           " left join EFI_Application as AppIcon on AppIcon.ECUIconTag=EFI_Application.ApplicationImageTag" +
           " left join EFI_Resources as AppIconResource on AppIconResource.ResourceTag=AppIcon.ApplicationImageTag" +
           " join EFI_ECU on EFI_ECU.Application_ID = EFI_Application.EFI_Application_ID where EFI_ECU.EFI_ECU_ID=" + ecuid.ToString();

            List<object[]> result = Query(sql);

            if (result.Count == 1)
            {
                // An empty translated description falls back to the untranslated abbreviation.
                // Anything other than exactly one row returns null.
                ecutypetag = result[0][0].ToString() == "" ? result[0][1].ToString() : result[0][0].ToString();
            }

            return ecutypetag;
        }

        /// <summary>
        /// Returns the ECUTypeTag of the EcutId
        /// </summary>
        /// <param name="ecuid"></param>
        /// <returns></returns>
        public override string GetECUTypeTag(int ecuid)
        {
            string ecutypetag = null;
            string sql = "select ECUTypeTag from EFI_Vehicle where EFI_ECU_ID=" + ecuid.ToString() + "";

            List<object[]> result = Query(sql);

            if (result.Count == 1)
            {
                // Only a single matching vehicle row yields a tag. Several vehicles sharing the
                // ECU return null.
                ecutypetag = result[0][0].ToString();
            }

            return ecutypetag;
        }

		/// <summary>
		/// Returns the ECU application icon filename for a given ecu id
		/// </summary>
		/// <param name="ecuid"></param>
		/// <returns></returns>
		public override string GetECUApplicationIconFilename(int ecuid)
		{
			string iconfilename = null;

            GetLanguageTableName();
            string sql =
           "select Language.Description, EFI_Application.ECUDescriptionAbbreviation, AppIconResource.ResourceValue" +
           " from Language join EFI_Application on Language.TagName=EFI_Application.ECUDescriptionAbbreviation" +
           " left join EFI_Application as AppIcon on AppIcon.ECUIconTag=EFI_Application.ApplicationImageTag" +
           " left join EFI_Resources as AppIconResource on AppIconResource.ResourceTag=AppIcon.ApplicationImageTag" +
           " join EFI_ECU on EFI_ECU.Application_ID = EFI_Application.EFI_Application_ID where EFI_ECU.EFI_ECU_ID=" + ecuid.ToString();

            List<object[]> result = Query(sql);

            if (result.Count == 1)
			{
				// The icon value comes from a left join, so a missing resource gives an empty
				// string, not null. Anything other than exactly one row returns null.
				iconfilename = result[0][2].ToString();
			}

			return iconfilename;
		}

		/// <summary>
		/// Returns the trouble code (DTC) for a given code number
		/// </summary>
		/// <param name="codeNumber"></param>
		/// <returns></returns>
		public override string GetTroubleCodeFromCodeNumber(string codeNumber)
		{
			string tc = null;

			// LIMIT 1 makes the count check below succeed whenever any row matches.
			string sql = "select Code,'' from EFI_CodeByEcuApplication where ID='" + SqlEscape(codeNumber) + "' LIMIT 1";

			List<object[]> r = Query(sql);

			if (r.Count == 1)
			{
				tc = r[0][0].ToString();
			}

			return tc;
		}

		/// <summary>
		/// Returns the conditions when a trouble code has occured
		/// </summary>
		/// <param name="code"></param>
		/// <param name="vehicleid"></param>
		/// <returns></returns>
		public override string GetConditionsDTC(string code, int vehicleid)
		{
			return "";
		}

		/// <summary>
		/// Returns the recovery process for a trouble code that has occured
		/// </summary>
		/// <param name="code"></param>
		/// <param name="vehicleid"></param>
		/// <returns></returns>
		public override string GetRecoveryDTC(string code, int vehicleid)
		{
			return "";
		}

        /// <summary>
        /// Returns the help URL for a given DTC
        /// </summary>
        /// <param name="code"></param>
        /// <param name="vehicleid"></param>
        /// <returns></returns>
        public override string GetURLDTC(string code, int vehicleid)
		{
			string url = "";

            GetLanguageTableName();
            string sql =
            "select sethoverride.URL, Language.Description" +
            " from CodeSetLocationOverride as sethoverride" +
            " join EFI_CodeByEcuApplication on sethoverride.CodeSetID=EFI_CodeByEcuApplication.EFI_CodeByApp_ID" +
            " left join Language on sethoverride.LanguageTag=Language.TagName" +
            " where EFI_CodeByEcuApplication.Code='" + SqlEscape(code) + "' and (Vehicle_ID=" + vehicleid.ToString() + " or Vehicle_ID=-1)" +
            " and SourceTag=-1 AND UsageModeTag=0";

            List<object[]> r = Query(sql);
			// A URL is returned only when exactly one row matches. A vehicle-specific row
			// (Vehicle_ID equal to vehicleid) and a generic row (-1) together give two rows, and
			// the result is then "".
			if (r.Count == 1)
			{
				url = r[0][0].ToString();
			}

			return url;
		}

        /// <summary>
        /// Returns the URL of the manual help webpage for the given DTC
        /// </summary>
        /// <param name="code"></param>
        /// <param name="vehicleid"></param>
        /// <returns></returns>
        public override string GetURLBDTC(string code, int vehicleid)
		{
			string url = "";
            GetLanguageTableName();
            string sql =
            "select sethoverride.URL, Language.Description" +
            " from CodeSetLocationOverride as sethoverride" +
            " join EFI_CodeByEcuApplication on sethoverride.CodeSetID=EFI_CodeByEcuApplication.EFI_CodeByApp_ID" +
            " left join Language on sethoverride.LanguageTag=Language.TagName" +
            " where EFI_CodeByEcuApplication.Code='" + SqlEscape(code) + "' and (Vehicle_ID=" + vehicleid.ToString() + " or Vehicle_ID=-1)" +
            " and SourceTag=-1 AND UsageModeTag=1";

            List<object[]> r = Query(sql);
			// This follows the same exactly-one-row rule as GetURLDTC.
			if (r.Count == 1)
			{
				url = r[0][0].ToString();
			}

			return url;
		}

        /// <summary>
        /// Returns the trouble code for the two part key SPN and FMI
        /// </summary>
        /// <param name="spn"></param>
        /// <param name="fmi"></param>
        /// <param name="ecuid"></param>
        /// <returns></returns>
        public override string GetTroubleCodeFromSPNFMI(int spn, int fmi, int ecuid)
		{
			string tc = "";
			// Only ConversionType=1 rows carry an SPN/FMI pair. The ecuid argument is compared
			// against Application_ID.
			string sql = "SELECT Code FROM EFI_CodeByEcuApplication WHERE ConversionType=1 AND SPN=" + spn.ToString() + " AND FMI=" + fmi.ToString() + " AND Application_ID=" + ecuid.ToString() + "";

			List<object[]> r = Query(sql);
			if (r.Count == 1)
			{
				tc = r[0][0].ToString();
			}

			return tc;
		}

        /// <summary>
        /// Returns back a dictionary with SPN and FMI as key value pairs for a DTC code given an ecuid
        /// </summary>
        /// <param name="ecuid"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public override Dictionary<string, string> GetSPNFMIFromCode(int ecuid, string code)
		{
			Dictionary<string, string> dict = new Dictionary<string, string>();
			string sql = "SELECT SPN, FMI FROM EFI_CodeByEcuApplication WHERE ConversionType=1 AND Application_ID=" + ecuid.ToString() + " AND Code='" + SqlEscape(code) + "'";

			List<object[]> r = Query(sql);
			// If the lookup is absent or ambiguous, the dictionary comes back empty and has no SPN
			// or FMI keys.
			if (r.Count == 1)
			{
				dict["SPN"] = r[0][0].ToString();
				dict["FMI"] = r[0][1].ToString();
			}

			return dict;
		}

        /// <summary>
        /// Returns the Trouble Code Id in the database for a given DTC
        /// </summary>
        /// <param name="dtc"></param>
        /// <param name="ecuid"></param>
        /// <returns></returns>
        public override int GetTroubleCodeId(string dtc, int ecuid)
		{
			int ret = 0;
			string sql = "select EFI_CodeByApp_ID from EFI_CodeByEcuApplication where Application_ID=" + ecuid.ToString() + " and Code='" + SqlEscape(dtc) + "'";

			List<object[]> r = Query(sql);

			// Zero or several matches return 0.
			if (r.Count == 1)
			{
				int.TryParse(r[0][0].ToString(), out ret);
			}

			return ret;
		}

        /// <summary>
        /// Returns the trouble code description for a given DTC
        /// </summary>
        /// <param name="dtc"></param>
        /// <param name="ecuid"></param>
        /// <param name="vehicleid"></param>
        /// <returns></returns>
        public override string GetTroubleCodeDescription(string dtc, int ecuid, int vehicleid)
		{
			string d = null;

            GetLanguageTableName();
            string sql =
                "select FailSource.SourceTag,EFI_CodeByEcuApplication.EFI_CodeByApp_ID"
               + " from EFI_CodeByEcuApplication"
               + " join EFI_CodeSetByVehicle on EFI_CodeByEcuApplication.EFI_CodeByApp_ID = EFI_CodeSetByVehicle.EFI_CodeByApp_ID"
               + " join DescriptionSource as FailSource on FailSource.DescriptionSourceID = EFI_CodeSetByVehicle.CodeDescSrc_ID"
               + " where EFI_CodeByEcuApplication.Application_ID=" + ecuid.ToString() + " and Code='" + SqlEscape(dtc) + "' LIMIT 1";

            List<object[]> r = Query(sql);

            if(r.Count == 1)
			{
                // The stored source tag is also passed as the fallback, so an untranslated tag is
                // returned as is. Only the first matching code is used, because of LIMIT 1.
                string tag = r[0][0].ToString();
                d = GetDescriptionByTagName(tag, tag);
			}
			return d;
        }

        /// <summary>
        /// Returns the detailed description for a given Trouble Code
        /// </summary>
        /// <param name="tcid"></param>
        /// <param name="vehicleid"></param>
        /// <returns></returns>
        public override string GetTroubleCodeDetailDescription(int tcid, int vehicleid)
		{
			string d = null;

            GetLanguageTableName();
            string sql =
            "select FailSource.SourceTag" +
            " from EFI_CodeByEcuApplication join EFI_CodeSetByVehicle on EFI_CodeByEcuApplication.EFI_CodeByApp_ID = EFI_CodeSetByVehicle.EFI_CodeByApp_ID" +
            " join DescriptionSource as FailSource on FailSource.DescriptionSourceID = EFI_CodeSetByVehicle.CodeDescSrc_ID" +
            " where EFI_CodeSetByVehicle.EFI_CodeByApp_ID=" + tcid.ToString() + " and EFI_CodeSetByVehicle.Vehicle_ID=" + vehicleid.ToString() + " and EFI_CodeByEcuApplication.EFI_CodeByApp_ID=EFI_CodeSetByVehicle.EFI_CodeByApp_ID LIMIT 1";

            List<object[]> r = Query(sql);
			if (r.Count == 1)
			{
                string tag = r[0][0].ToString();
                d = GetDescriptionByTagName(tag, tag);
			}
			else
			{
                // When no row matches, the localized "no data" text is returned instead of null.
                d = ResourceManager.GetString("const_NoDataAvailable");
			}

			return d;
		}

        /// <summary>
        /// Returns a list of all dataitem records based on ecuid and accesslevel
        /// </summary>
        /// <param name="ecuid"></param>
        /// <param name="accesslevel"></param>
        /// <returns></returns>
        public override List<object[]> GetAllDataItems(int ecuid, int accesslevel)
        {
            GetLanguageTableName();
            string sql =
            "select D.EFI_DataItem_ID as ID"
            + ", IFNULL(Lang.Description,IFNULL(D.DataItemUnits,'-')) as UnitTag"
            + ",IFNULL(Lang.Description,D.DataItemDescriptionAbbreviation) as DataDescriptionTag"
            + ",IFNULL(Lang.Description,IFNULL(NULLIF(D.DataItemAdditionalInformation,''),D.DataItemDescriptionAbbreviation)) as DataAdditionalInformation"
            + " from EFI_DataItem as D"
            + " LEFT JOIN (select DataItemName,DataItemAdditionalInformation from EFI_DataItem) as Alt on Alt.DataItemName=D.IoMsgAltName"
            + " LEFT JOIN (select TagName,Description from Language where Language.TagName like 'EFI_%') as Lang on Lang.TagName=D.DataItemDescriptionAbbreviation"
            + " where D.ECU_ID=" + ecuid.ToString()
            + " and (D.IsNotAccessible=0 or D.IsNotAccessible=" + accesslevel.ToString() + ")"
            + " ORDER BY UnitTag";

            return Query(sql);
        }

		/// <summary>
		/// Returns all dataitems for the supplied ecuids -- as a list
		/// </summary>
		/// <returns>List of integer ids to retreive actual information with</returns>
		public override List<int> GetAllDataItemsForECUs(ArrayList ecudbidentifers, int accesslevel)
		{
			List<int> items = new List<int>();
			if (ecudbidentifers.Count < 1)
			{
				return items;
			}
			string ids = "";
			foreach (int id in ecudbidentifers)
			{
				ids += string.Format("EFI_ECU_ID={0} OR ", id);
			}
			// Each id appends "EFI_ECU_ID=n OR ". Dropping the last three characters removes the
			// trailing "OR " and ")" closes the bracket opened in the WHERE clause below. For
			// example, ids 3 and 7 give "EFI_ECU_ID=3 OR EFI_ECU_ID=7 )".
			if (ids.Length > 4)
			{
				ids = ids.Substring(0, ids.Length - 3);
				ids += ")";
			}
			// The OR list is bracketed so the access filter added in the outer query applies to
			// every ECU id, not only the last one.
			string sql = string.Format("SELECT EFI_DataItem_ID FROM EFI_DataItem WHERE ({0}", ids);
			// Wrapping the query as a subquery lets DISTINCT remove data items that several of the
			// given ECUs share.
			sql = string.Format("SELECT DISTINCT EFI_DataItem_ID FROM ({0} AND (IsNotAccessible=0 OR IsNotAccessible={1}))", sql, accesslevel.ToString());
			foreach (object[] i in Query(sql))
			{
				int j = 0;
				// An id that cannot be parsed is still added to the list, as 0.
				int.TryParse(i[0].ToString(), out j);
				items.Add(j);
			}
			return items;
		}

		/// <summary>
		/// Returns all default dataitems for the supplied ecuids - as a list
		/// </summary>
		/// <returns>List of integer ids to retreive actual information with</returns>
		public override List<int> GetDefaultDataItemsForECUs(ArrayList ecudbidentifers, int accesslevel)
		{
			List<int> items = new List<int>();
			if (ecudbidentifers.Count < 1)
			{
				return items;
			}
			string ids = "";
			foreach (int id in ecudbidentifers)
			{
				ids += string.Format("EFI_ECU_ID={0} OR ", id);
			}
			// Builds the same bracketed OR list as GetAllDataItemsForECUs. For example, a single
			// id 5 becomes "EFI_ECU_ID=5 )".
			if (ids.Length > 4)
			{
				ids = ids.Substring(0, ids.Length - 3);
				ids += ")";
			}

			string sql = string.Format("SELECT EFI_DataItem_ID FROM EFI_DataItem WHERE ({0}", ids);
			// IsDefault=1 is added inside the bracketed clause so only default items survive the
			// DISTINCT.
			sql = string.Format("SELECT DISTINCT EFI_DataItem_ID FROM ({0} AND IsDefault=1 AND (IsNotAccessible=0 OR IsNotAccessible={1}))", sql, accesslevel.ToString());

			foreach (object[] i in Query(sql))
			{
				int j = 0;
				int.TryParse(i[0].ToString(), out j);
				items.Add(j);
			}

			return items;
		}

        /// <summary>
        /// Returns a record (row) of a dataitem given its id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public override object[] GetDataItem(int id)
        {
            GetLanguageTableName();
            string sql =
            "select D.EFI_DataItem_ID as ID"
            + ", IFNULL(Lang.Description,IFNULL(D.DataItemUnits,'-')) as UnitTag"
            + ",IFNULL(Lang.Description,D.DataItemDescriptionAbbreviation) as DataDescriptionTag"
            + ",IFNULL(Lang.Description,IFNULL(NULLIF(D.DataItemAdditionalInformation,''),D.DataItemDescriptionAbbreviation)) as DataAdditionalInformation"
            + " from EFI_DataItem as D"
            + " LEFT JOIN (select DataItemName,DataItemAdditionalInformation from EFI_DataItem) as Alt on Alt.DataItemName=D.IoMsgAltName"
            + " LEFT JOIN (select TagName,Description from Language where Language.TagName like 'EFI_%') as Lang on Lang.TagName=D.DataItemDescriptionAbbreviation"
            + " where EFI_DataItem_ID=" + id.ToString()
            + "";

            List<object[]> r = Query(sql);
			// An unknown id returns null. GetDataItems adds that null to its list unchanged.
			if (r.Count > 0)
			{
				return r[0];
			}
			return null;
        }

        /// <summary>
        /// Returns a list of all Freeze Frame dataitem records based on ecuid and accesslevel
        /// </summary>
        /// <param name="ecuid"></param>
        /// <param name="accesslevel"></param>
        /// <returns></returns>
        public override List<object[]> GetAllFreezeFrameItems(int ecuid, int accesslevel)
        {
            GetLanguageTableName();
            string sql =
            "select D.EFI_DataItem_ID"
            + ", IFNULL(Lang.Description,IFNULL(D.DataItemUnits,'-')) as UnitTag"
            + ",IFNULL(Lang.Description,D.DataItemDescriptionAbbreviation) as DataDescriptionTag"
            + ",IFNULL(Lang.Description,IFNULL(NULLIF(D.DataItemAdditionalInformation,''),D.DataItemDescriptionAbbreviation)) as DataAdditionalInformation"
            + " from EFI_DataItem as D"
            + " LEFT JOIN (SELECT * FROM Language WHERE Language.TagName like 'EFI_%') as Lang on Lang.TagName=D.DataItemDescriptionAbbreviation"
            + " WHERE D.EFI_DataItem_ID IN"
            + " (SELECT DataItem_ID FROM EFI_DataItemInputSignal WHERE ECU_ID=" + ecuid.ToString() + ")"
            + " AND (D.IsNotAccessible=0 or D.IsNotAccessible=" + accesslevel.ToString() + ")"
            + " ORDER BY UnitTag";

            return Query(sql);
        }

        /// <summary>
        /// Returns a list of all Historical dataitem records based on ecuid and accesslevel
        /// </summary>
        /// <param name="ecuid"></param>
        /// <param name="accesslevel"></param>
        /// <returns></returns>
        public override List<object[]> GetAllHistoricalDataItems(int ecuid, int accesslevel)
        {
            GetLanguageTableName();
            string sql =
            "select D.EFI_DataItem_ID,"
            + " IFNULL(Lang.Description,IFNULL(Units.UnitsTagString,'-')) as UnitTag,"
            + " IFNULL(Lang.Description,D.DataItemDescriptionAbbreviation) as DataItemDescriptionTag,"
            + " IFNULL(Lang.Description,D.DataItemAdditionalInformation) as DataAdditionalInformation"
            + " from EFI_DataItem as D"
            + " LEFT JOIN (SELECT * FROM Language WHERE Language.TagName like 'EFI_%') as Lang on Lang.TagName=D.DataItemDescriptionAbbreviation"
            + " LEFT JOIN Units as Units ON D.DataItemUnits=Units.UnitsTagString"
            + " WHERE D.EFI_DataItem_ID IN (SELECT DataItem_ID FROM EFI_VehicleHistoricalData"
            + " WHERE IsDefault=1 AND Vehicle_ID=" + ecuid.ToString() + " AND PIDNumberTag=1569 ORDER BY PageNumber)"
            + " AND (D.IsNotAccessible=0 or D.IsNotAccessible=" + accesslevel.ToString() + ")"
            + " ORDER BY UnitTag";

            return Query(sql);
        }

        /// <summary>
        /// Returns the value of the corresponding field in a dataitem record based on a parameter as the field name and the id of the dataitem record
        /// </summary>
        /// <param name="field"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public override string GetFieldForDataItem(string field, int id)
        {
            GetLanguageTableName();
            // The field argument is placed into the SQL as a column expression.
            string sql = "select " + field + " from EFI_DataItem where EFI_DataItem_ID=" + id.ToString() + "";

            List<object[]> r = Query(sql);
            if (r.Count > 0)
			{
				return r[0][0].ToString();
			}

			return "";
        }

        /// <summary>
        /// Given a dataitem id, return the EFI_Resources IconBlob for the icon file
        /// that is associated with the ECUApplicationId to which this dataitem belongs
        /// </summary>
        /// <param name="dataitemid"></param>
        /// <returns></returns>
        public override string GetECUIconFromDataItemId(int dataitemid)
        {
            string ret = null;
            string sql2 = "select Application_ID from EFI_DataItem where EFI_DataItem_ID=" + dataitemid.ToString() + "";
            List<object[]> result = Query(sql2);

            if (result.Count > 0)
            {
                int ecuapplicationid = 0;
                int.TryParse(result[0][0].ToString(), out ecuapplicationid);
                // A zero, negative or unparsable Application_ID returns null without querying
                // resources.
                if (ecuapplicationid <= 0)
                    return ret;

                string sql =
                "select EFI_Resources.IconBlob from EFI_Application" +
                " join EFI_Resources on EFI_Resources.ResourceTag=EFI_Application.ApplicationImageTag" +
                " where EFI_Application_ID=" + ecuapplicationid.ToString() + "";
                List<object[]> icon = Query(sql);
                // An application with no matching resource row returns null.
                return icon.Count > 0 ? icon[0][0].ToString() : ret;
            }

            return ret;
        }

        /// <summary>
        /// Returns a list of ids of dataitems given a Vehicle (ECU) ID
        /// </summary>
        /// <param name="vehicleid"></param>
        /// <param name="AccessLevel"></param>
        /// <returns></returns>
        public override List<int> GetAllDataItemsForVehicle(int vehicleid, int AccessLevel)
        {
            List<int> items = new List<int>();
            string sql = "SELECT EFI_DataItem_ID FROM EFI_DataItem WHERE (ECU_ID=" + vehicleid.ToString() + " AND (IsNotAccessible=0 OR IsNotAccessible=" + AccessLevel.ToString() + "))";

			foreach (object[] i in Query(sql))
			{
				int j = 0;
				int.TryParse(i[0].ToString(), out j);
				items.Add(j);
			}

			return items;
		}

        /// <summary>
        /// Returns a list of ids of default dataitems given a Vehicle (ECU) id
        /// </summary>
        /// <param name="vehicleid"></param>
        /// <param name="AccessLevel"></param>
        /// <returns></returns>
        public override List<int> GetDefaultDataItemsForVehicle(int vehicleid, int AccessLevel)
        {
            List<int> items = new List<int>();
            string sql = "SELECT EFI_DataItem_ID FROM EFI_DataItem WHERE (ECU_ID=" + vehicleid.ToString() + " AND IsDefault=1 AND (IsNotAccessible=0 OR IsNotAccessible=" + AccessLevel.ToString() + "))";

            foreach (object[] i in Query(sql))
            {
                int j = 0;
                int.TryParse(i[0].ToString(), out j);
                items.Add(j);
            }

            return items;
        }

		/// <summary>
		/// Returns a list of dataitems base on a list of dataitem ids
		/// </summary>
		/// <param name="items"></param>
		/// <returns></returns>
		public override List<object[]> GetDataItems(List<int> items)
		{
			List<object[]> l = new List<object[]>();

			foreach (int i in items)
			{
				// Each id costs one query. The output keeps the input order and includes
				// duplicates.
				l.Add(GetDataItem(i));
			}

			return l;
		}

        /// <summary>
        /// Calculates the best-fit line using a lookup table for scaling raw data to emulate OBD PIDs
        /// </summary>
        /// <param name="table_name"></param>
        /// <param name="rawdata"></param>
        /// <returns></returns>
        public override double GetDataItemTableLookupValue(string table_name, int rawdata)
        {
            double scaled_result = 0.0;
            // If no row has RawData at or above the raw value, the loop body never runs and the
            // method returns 0.0.
            foreach (object[] row in Query("select RawData,PhysicalData from " + table_name + " where RawData >= " + rawdata.ToString() + " LIMIT 1"))
            {
                //High Value From Database
                double HighRawData = double.Parse(row[0].ToString());
                double HighPhysicalData = double.Parse(row[1].ToString());

                // With no row below the raw value, the lower point stays at (0,0), so the line is
                // drawn from the origin. For example, a first row of (10,100) with raw 5 gives 50.
                double LowRawData = 0.0;
                double LowPhysicalData = 0.0;
                foreach (object[] row3 in Query("select RawData,PhysicalData from " + table_name + " where RawData < " + rawdata.ToString() + " ORDER BY RawData DESC LIMIT 1"))
                {
                    LowRawData = double.Parse(row3[0].ToString());
                    LowPhysicalData = double.Parse(row3[1].ToString());
                }

                // Linear interpolation between the nearest table row at or above the raw value and
                // the nearest row below it. For example, rows (10,100) and (20,200) with raw 15
                // give ratio 0.5 and a result of 150.
                double ratio = (rawdata - LowRawData) / (HighRawData - LowRawData);
                scaled_result = LowPhysicalData + (HighPhysicalData - LowPhysicalData) * ratio;
            }

            return scaled_result;
        }

		/// <summary>
		/// Returns a list of model years given the vehicle release level
		/// </summary>
		/// <param name="vehiclereleaselevel"></param>
		/// <returns></returns>
		public override List<string> GetAllModelYears(int vehiclereleaselevel, string brand)
		{
            List<string> years = new List<string>();

            // Empty model years are filtered in SQL and again here, because NULL years pass the
            // SQL check and become "" through ToString.
            foreach (object[] i in Query("SELECT DISTINCT(ModelYear) FROM EFI_Vehicle WHERE ReleaseLevel=" + vehiclereleaselevel.ToString() + " AND BrandTag='" + SqlEscape(brand) + "' AND (ModelYear <> '') ORDER BY ModelYear ASC"))
            {
                string modelYearStr = i[0].ToString();
				if(!modelYearStr.Equals(""))
                    years.Add(modelYearStr);
            }
			
			return years;
		}

        /// <summary>
		/// Returns a list of model years given the product line and vehicle release level
		/// </summary>
		/// <param name="productline"></param>
		/// <returns></returns>
		public override List<string> GetModelYears(string productline, int vehiclereleaselevel, string brand)
        {
            List<string> years = new List<string>();

            //sort years in descending order with most recent year on the top
            string sql = "SELECT DISTINCT(ModelYear) FROM EFI_Vehicle WHERE ProductLine='" + SqlEscape(productline) + "' AND ReleaseLevel=" + vehiclereleaselevel.ToString() + " AND BrandTag='" + SqlEscape(brand) + "' ORDER BY ModelYear DESC";
            foreach (object[] i in Query(sql))
            {
                string modelYearStr = i[0].ToString();
                if (!modelYearStr.Equals(""))
                    years.Add(modelYearStr);
            }

            return years;
        }

        /// <summary>
        /// Returns a list of product lines for a certain date in the form of a text string, i.e., "2016"
        /// </summary>
        /// <param name="year"></param>
        /// <param name="vehiclereleaselevel"></param>
        /// <returns></returns>
        public override List<string> GetProductLinesForYear(string year, int vehiclereleaselevel, string brand)
		{
			return null;
		}

		/// <summary>
		/// Returns a list of product lines for all models
		/// </summary>
		/// <returns></returns>
		public override List<string> GetAllProductLines(int vehiclereleaselevel, string brand)
        {
            List<string> productLines = new List<string>();
            List<object[]> result;
            try
            {
                result = Query("SELECT DISTINCT(ProductLine) FROM EFI_Vehicle WHERE ReleaseLevel=" + vehiclereleaselevel.ToString() + " AND BrandTag='" + SqlEscape(brand) + "' ORDER BY ProductLine ASC");
            }
            catch(Exception ex)
            {
                throw;
            }
            foreach (object[] i in result)
            {
                string productLine = i[0].ToString();
                if (!productLine.Equals(""))
                    productLines.Add(productLine);
            }

            return productLines;

        }

		/// <summary>
		/// Returns a list of all models for the product line and model year
		/// </summary>
		/// <returns></returns>
		public override List<object[]> GetModels(string productline, string modelyear, int vehiclereleaselevel, string brand)
        {
            List<object[]> models = new List<object[]>();
            List<object[]> res;

            // An empty string means "do not filter" for product line and for model year. The four
            // branches cover each combination.
            if (productline.Equals("") && !modelyear.Equals(""))
                res = Query("SELECT Model, EFI_Vehicle_ID FROM EFI_Vehicle WHERE ModelYear='" + SqlEscape(modelyear) + "' AND ReleaseLevel=" + vehiclereleaselevel.ToString() + " AND BrandTag='" + SqlEscape(brand) + "' ORDER BY Model");
            else if (!productline.Equals("") && modelyear.Equals(""))
                res = Query("SELECT Model, EFI_Vehicle_ID FROM EFI_Vehicle WHERE ProductLine='" + SqlEscape(productline) + "' AND ReleaseLevel=" + vehiclereleaselevel.ToString() + " AND BrandTag='" + SqlEscape(brand) + "' ORDER BY Model");
            else if (productline.Equals("") && modelyear.Equals(""))
                res = Query("SELECT Model, EFI_Vehicle_ID FROM EFI_Vehicle WHERE ReleaseLevel=" + vehiclereleaselevel.ToString() + " AND BrandTag='" + SqlEscape(brand) + "' ORDER BY Model");
            else
                res = Query("SELECT Model, EFI_Vehicle_ID FROM EFI_Vehicle WHERE ModelYear='" + SqlEscape(modelyear) + "' AND ProductLine='" + SqlEscape(productline) + "' AND ReleaseLevel=" + vehiclereleaselevel.ToString() + " AND BrandTag='" + SqlEscape(brand) + "' ORDER BY Model");

            foreach (object[] i in res)
			{
				object[] m = new object[2];
                string modelStr = i[0].ToString();
                m[0] = modelStr;
				int id=0;
                int.TryParse(i[1].ToString(), out id);
                m[1] = id;

				// Models with an empty name are skipped. An unparsable id is stored as 0.
				if (!m[0].Equals(""))
				{

						models.Add(m);

				}
			}

			return models;
		}

		/// <summary>
		/// return tests for the specified vehicle id
		/// </summary>
		/// <param name="vehicleid"></param>
		/// <param name="accesslevel"></param>
		/// <returns></returns>
		public override List<object[]> GetTests(int vehicleid, int accesslevel)
		{
			GetLanguageTableName();
			List<object[]> tests = new List<object[]>();
			string sql =
            "select OutputStateTest.FailDescriptionTag,OutputStateTest.TestDescriptionTag,OutputStateTest.OutputStateTest_ID,OutputStateTest.IsNotAccessible,OutputStateTest.ModeEnabledList" +
            " from OutputStateTest" +
            " join EFI_ControllerModeBySource on OutputStateTest.Vehicle_ID=EFI_ControllerModeBySource.EFI_Vehicle_ID" +
            " join EFI_CommandSource on EFI_CommandSource.EFI_CommandSource_ID=EFI_ControllerModeBySource.EFI_CommandSource_ID" +
            " where EFI_CommandSource.CommandSourceTag='Brivetia_TEST'" +
            " and OutputStateTest.Vehicle_ID=" + vehicleid.ToString() + " AND (OutputStateTest.IsNotAccessible=0 OR OutputStateTest.IsNotAccessible=" + accesslevel.ToString() + ")" +
            " AND (EFI_ControllerModeBySource.IsNotAccessible=0 OR EFI_ControllerModeBySource.IsNotAccessible=" + accesslevel.ToString() + ")" +
            " and Output_ID is null" +
            " ORDER BY TestName";

            foreach (object[] i in Query(sql))
			{
				object[] t = new object[5];
                string tag = i[0].ToString();
				string fail = GetDescriptionByTagName(tag, tag);
				tag = i[1].ToString();
                string desc = GetDescriptionByTagName(tag, tag);
                // ModeEnabledList is passed through the translation lookup and returned as the
                // display name in slot 3. Slot 4 keeps the raw fail tag.
                tag = i[4].ToString();
                string name = GetDescriptionByTagName(tag, tag);

                t[0] = fail;
				t[1] = desc;
				int testId;//being absolutely sure we send the right type.
                int.TryParse(i[2].ToString(), out testId);
                t[2] = testId;

				t[3] = name;
				t[4] = i[0].ToString();

                // Tests whose translated fail description is empty are dropped.
                if (!t[0].Equals(""))
                    tests.Add(t);
            }

			return tests;
		}

		/// <summary>
		/// return all output test commands
		/// </summary>
		/// <param name="outputstatetestid"></param>
		/// <returns></returns>
		public override List<object[]> GetAllTestCommands(int outputstatetestid)
		{
			GetLanguageTableName();
			List<object[]> outputstatetests = new List<object[]>();
			string sql = "select test.OutputStateTestCmd_ID,IFNULL(Lang.Description,SourceTag),test.EFI_DataItem_ID,test.StepPassConditionMinimum,test.StepPassConditionMaximum,test.StepDelaysTimeMS,test.StepNumber"
            + " from (OutputStateTestCmd as test LEFT JOIN DescriptionSource ON test.Output_ID=DescriptionSource.SourceValue)"
            + " LEFT JOIN (SELECT * FROM Language WHERE Language.TagName like 'EFI_%') as Lang on Lang.TagName=DescriptionSource.SourceTag"
            + " where OutputStateTest_ID=" + outputstatetestid.ToString() + " and (DescriptionSource.SourceType <= 0 or DescriptionSource.SourceType is null)"
            + " order by StepNumber";

            foreach (object[] i in Query(sql))
			{
				object[] command = new object[7];
				int cmdId;
                // Any value that cannot be parsed becomes 0 in the command array.
                int.TryParse(i[0].ToString(), out cmdId);
                string tag = i[1].ToString();
				string description = GetDescriptionByTagName(tag, tag);
				int dataItemId;
                int.TryParse(i[2].ToString(), out dataItemId);
                int passMinimum;
                int.TryParse(i[3].ToString(), out passMinimum);
                int passMaximum;
                int.TryParse(i[4].ToString(), out passMaximum);
                int delayMs;
                int.TryParse(i[5].ToString(), out delayMs);
                int stepNumber;
                int.TryParse(i[6].ToString(), out stepNumber);

                command[0] = cmdId;
				command[1] = description;
				command[2] = dataItemId;
				command[3] = passMinimum;
				command[4] = passMaximum;
				command[5] = delayMs;
				command[6] = stepNumber;
                if (!command[0].Equals(""))
                    outputstatetests.Add(command);
            }

			return outputstatetests;
		}

		/// <summary>
		/// return an array for output test values
		/// </summary>
		/// <param name="cmdid"></param>
		/// <returns></returns>
		public override object[] GetOutputStateTestParams(int cmdid)
		{
			// If the command id is unknown, all four slots stay null. With several rows, the last
			// one wins.
			object[] r = new object[4];
			string sql = "SELECT StepPassConditionMinimum, StepPassConditionMaximum, StepDelaysHoldTimeMS, StepDelaysTimeMS FROM OutputStateTestCmd WHERE OutputStateTestCmd_ID=" + cmdid.ToString() + "";

			foreach (object[] i in Query(sql))
			{
				int passMinimum;
                int.TryParse(i[0].ToString(), out passMinimum);
                int passMaximum;
                int.TryParse(i[1].ToString(), out passMaximum);
                int holdTimeMs;
                int.TryParse(i[2].ToString(), out holdTimeMs);
                int delayMs;
                int.TryParse(i[3].ToString(), out delayMs);
                r[0] = passMinimum;
                r[1] = passMaximum;
                r[2] = holdTimeMs;
                r[3] = delayMs;
			}

			return r;
		}

		/// <summary>
		/// Gets the vehicle id from a product line, model year, and model
		/// (overridden)
		/// </summary>
		/// <param name="productline"></param>
		/// <param name="modelyear"></param>
		/// <param name="model"></param>
		/// <param name="vehiclereleaselevel"></param>
		/// <returns></returns>
		public override int GetVehicleId(string productline, string modelyear, string model, int vehiclereleaselevel, string brand)
        {
            List<object[]> models = new List<object[]>();
            List<object[]> res;
            int id = 0;

            // Model is compared with LIKE, so % or _ in the model argument act as wildcards and
            // can widen the match.
            res = Query("SELECT Model, EFI_Vehicle_ID FROM EFI_Vehicle WHERE ModelYear='" + SqlEscape(modelyear) + "' AND ProductLine='" + SqlEscape(productline) + "' AND Model LIKE '" + SqlEscape(model) + "' AND ReleaseLevel=" + vehiclereleaselevel.ToString() + " AND BrandTag='" + SqlEscape(brand) + "' ORDER BY Model");

            foreach (object[] i in res)
            {
                object[] m = new object[2];
                string modelStr = i[0].ToString();
                m[0] = modelStr;
                int.TryParse(i[1].ToString(), out id);
                m[1] = id;

                if (!m[0].Equals(""))
                {



                        models.Add(m);

                }
            }

            // A vehicle id is returned only when exactly one non-empty model matches. No match or
            // an ambiguous match returns 0.
            if (models.Count != 1)
                return 0;
            else
            {
                // The id is parsed again from the single stored row, because the loop leaves id
                // holding whatever the last row parsed to.
                int.TryParse((models.ElementAt(0))[1].ToString(), out id);

                return id;
            }
        }

        /// <summary>
        /// Returns the data item id for the correct Service Lamp from the ECU
        /// </summary>
        /// <param name="ecuid"></param>
        /// <returns></returns>
        public override int GetServiceLampDataItemId(int ecuid)
		{
			return 0;
		}

        /// <summary>
        /// Returns a list of the ecus for a vehicle model
        /// </summary>
        /// <param name="vehicleid"></param>
        /// <returns></returns>
        public override List<object[]> GetECUsFromVehicleId(int vehicleid)
        {
            string sql = null;
            // A vehicleid of -1 lists every ECU that has a translated application description.
            if (vehicleid == -1)
            {
                sql = "select EFI_ECU.EFI_ECU_ID,Language.Description,EFI_ECU.EFI_ECU_ID" +
                " from Language" +
                " join EFI_Application on Language.TagName=EFI_Application.ECUDescriptionAbbreviation" +
                " join EFI_ECU on EFI_ECU.Application_ID = EFI_Application.EFI_Application_ID";
            }
            else
            {
                sql = "select EFI_ECU.EFI_ECU_ID,Language.Description,EFI_ECU.EFI_ECU_ID" +
                " from Language" +
                " join EFI_Application on Language.TagName=EFI_Application.ECUDescriptionAbbreviation" +
                " join EFI_ECU on EFI_ECU.Application_ID = EFI_Application.EFI_Application_ID"
                + " join EFI_Vehicle on EFI_Vehicle.EFI_Vehicle_ID=" + vehicleid.ToString() + " where EFI_ECU.EFI_ECU_ID=EFI_Vehicle.EFI_ECU_ID";
            }

            List<object[]> ecus = Query(sql);
            // An empty result returns null rather than an empty list.
            if (ecus.Count < 1)
            {
                return null;
            }
            return ecus;
        }

        /// <summary>
        /// Returns a row (object[]) of ecu information given the ecu id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public override object[] GetECUFromId(int id)
        {
            string sql = "select EFI_ECU.EFI_ECU_ID,Language.Description,EFI_ECU.EFI_ECU_ID" +
                " from Language" +
                " join EFI_Application on Language.TagName=EFI_Application.ECUDescriptionAbbreviation" +
                " join EFI_ECU on EFI_ECU.Application_ID = EFI_Application.EFI_Application_ID where EFI_ECU.EFI_ECU_ID=" + id.ToString() + "";

            List<object[]> ecus = Query(sql);
            // Anything other than exactly one row returns null.
            if (ecus.Count != 1)
            {
                return null;
            }
            return ecus[0];
        }

        /// <summary>
        /// Returns the model number from a vehicle id
        /// </summary>
        /// <param name="vehicleid"></param>
        /// <param name="vehiclereleaselevel"></param>
        /// <returns></returns>
        public override string GetModelFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            string ret = null;

            List<object[]> r = Query("SELECT EFI_Vehicle.Model FROM EFI_Vehicle WHERE EFI_Vehicle.EFI_Vehicle_ID=" + vehicleid.ToString() + " AND EFI_Vehicle.ReleaseLevel=" + vehiclereleaselevel.ToString() + "");

			// The first row is used if several match. No match returns null.
			if (r.Count > 0)
			{
				ret = r[0][0].ToString();
			}

			return ret;
		}

		/// <summary>
		/// Returns the model number from a mfg number
		/// </summary>
		/// <param name="mfgnum"></param>
		/// <returns></returns>
		public override string GetModelNumberFromMfgNum(string mfgnum)
		{
			string ret = null;

			List<object[]> r = Query("SELECT ModelNumber FROM Mfgnumbycarb WHERE Spec='" + SqlEscape(mfgnum) + "'");

			if (r.Count > 0)
			{
				ret = r[0][0].ToString();
			}

			return ret;
		}

        /// <summary>
        /// Returns the vehicle id for a model number and mfg number
        /// </summary>
        /// <param name="model"></param>
        /// <param name="spec"></param>
        /// <returns></returns>
        public override string GetVehicleIdFromModelNumberAndSpec(string model, string spec)
        {
            string ret = null;

            List<object[]> r = Query("SELECT EFI_Vehicle_ID FROM EFI_Vehicle WHERE EFI_Vehicle.MfgPartNum='" + SqlEscape(spec) + "' AND Model='" + SqlEscape(model) + "'");

			if (r.Count > 0)
			{
				ret = r[0][0].ToString();
			}

			return ret;
		}

        /// <summary>
        /// Returns the url from a vehicle id
        /// </summary>
        /// <param name="vehicleid"></param>
        /// <param name="vehiclereleaselevel"></param>
        /// <returns></returns>
        public override string GetURLFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            string ret = null;

            List<object[]> r = Query("SELECT EFI_Vehicle.W3Url FROM EFI_Vehicle WHERE EFI_Vehicle.EFI_Vehicle_ID=" + vehicleid.ToString());

			if (r.Count > 0)
			{
				ret = r[0][0].ToString();
			}
            return ret;
        }

        /// <summary>
        /// Returns the model year from a vehicle id
        /// </summary>
        /// <param name="vehicleid"></param>
        /// <param name="vehiclereleaselevel"></param>
        /// <returns></returns>
        public override string GetModelYearFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            string ret = null;

            List<object[]> r = Query("SELECT EFI_Vehicle.ModelYear FROM EFI_Vehicle WHERE EFI_Vehicle.EFI_Vehicle_ID=" + vehicleid.ToString() + " AND EFI_Vehicle.ReleaseLevel=" + vehiclereleaselevel.ToString());

			if (r.Count > 0)
			{
				ret = r[0][0].ToString();
			}

			return ret;
		}

        /// <summary>
        /// Returns the product line from a vehicle id
        /// </summary>
        /// <param name="vehicleid"></param>
        /// <param name="vehiclereleaselevel"></param>
        /// <returns></returns>
        public override string GetProductLineFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            string ret = null;

            List<object[]> r = Query("SELECT EFI_Vehicle.ProductLine FROM EFI_Vehicle WHERE EFI_Vehicle.EFI_Vehicle_ID=" + vehicleid.ToString() + " AND EFI_Vehicle.ReleaseLevel=" + vehiclereleaselevel.ToString() + "");

			if (r.Count > 0)
			{
				ret = r[0][0].ToString();
			}

			return ret;
		}

        /// <summary>
        /// Returns whether a provided vehicle model number is contained in the database
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public override bool IsAValidModelNumber(string model)
        {
            bool ret = false;

            // This is an exact, case-sensitive text match on the whole model number.
            if (Query("SELECT EFI_Vehicle.Model FROM EFI_Vehicle WHERE EFI_Vehicle.Model='" + SqlEscape(model) + "'").Count > 0)
                ret = true;

            return ret;
        }

        /// <summary>
        /// Returns bool of if the DataLayer has a current calibration for a paramter
        /// </summary>
        /// <param name="calchecksum"></param>
        /// <returns></returns>
        public override bool IsACurrentEPSCalibration(string calchecksum)
		{
			return false;
		}

		/// <summary>
		/// Returns the vehicle id given the vehicle mfg number
		/// </summary>
		/// <param name="mfgnum"></param>
		/// <returns></returns>
		public override int GetVehicleIdFromMfgNum(string mfgnum)
		{
			string ret = null;
			int vid = 0;

			List<object[]> r = Query("select EFI_Vehicle_ID FROM EFI_Vehicle WHERE EFI_Vehicle.MfgPartNum='" + SqlEscape(mfgnum) + "'");
			if (r.Count > 0)
			{
				ret = r[0][0].ToString();
			}

			// When no row matches, ret stays null, TryParse fails and the method returns 0.
			int.TryParse(ret, out vid);

			return vid;
		}

        /// <summary>
        /// Returns a list of vehicle ids given a model number.  This is generalized in case the user only knows part of the model number and it will return all that have that in their model number. Eg. user searches for V158 and it returns V158157, V158203, ...
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        public override List<object[]> GetVehicleIdsFromModelNumberStartsWith(string m)
        {
            return Query("SELECT EFI_Vehicle_ID FROM EFI_Vehicle WHERE EFI_Vehicle.Model LIKE '" + SqlEscape(m) + "%'");
        }

        /// <summary>
        /// Returns the image path for a given vehicle id
        /// </summary>
        /// <param name="vehicleid"></param>
        /// <param name="vehiclereleaselevel"></param>
        /// <returns></returns>
        public override string GetImagePathFromVehicleId(int vehicleid, int vehiclereleaselevel)
        {
            string ret = null;

            List<object[]> r = Query("SELECT EFI_Vehicle.EngineImagePath FROM EFI_Vehicle WHERE EFI_Vehicle.EFI_Vehicle_ID=" + vehicleid.ToString() + " AND EFI_Vehicle.ReleaseLevel=" + vehiclereleaselevel.ToString() + "");
			if (r.Count > 0)
			{
				ret = r[0][0].ToString();
			}
			return ret;
		}

		/// <summary>
		/// Returns the scale conversions
		/// </summary>
		/// <returns></returns>
		public override List<object[]> GetAllScaleConversions()
		{
			return null;
		}

		/// <summary>
		/// Returns the unit conversions
		/// </summary>
		/// <returns></returns>
		public override List<object[]> GetAllUnitConversions()
		{
			return null;
		}

		/// <summary>
		/// Returns the Units that a DataItem is mapped to (in UnitsMapping
		/// </summary>
		/// <returns></returns>
		public override List<object[]> DataItemsMapToUnits(int dataitemid)
		{
            return Query("select UnitsToBeConvertedTagString,UnitMapping_ID from EFI_DataItem where EFI_DataItem_ID=" + dataitemid.ToString() + "");
        }

        /// <summary>
        /// Converts a decimal from one measurement system to another given the decimal and the from and to units.  Uses UnitsToBeConverted as the joining field - that is what is mapped to the database
        /// </summary>
        /// <param name="preconvertvalue"></param>
        /// <param name="fromUnits"></param>
        /// <param name="toUnits"></param>
        /// <returns></returns>
        public override decimal UnitConvert(decimal preconvertvalue, string fromUnits, string toUnits)
		{
			decimal convert;

			convert = 0;
			// Both unit tags are lowercased before matching, so stored UnitsTagString values must
			// be lowercase to be found. When no conversion pair exists, the method returns 0, not
			// the input value.
			List<object[]> r = Query("select ScaleValue,Offset from EFI_UnitsByEFI_Unit as fromu join EFI_UnitsConversion on EFI_UnitsConversion.FromUnitsID=fromu.UnitsPropertiesID join EFI_UnitsByEFI_Unit as tou on tou.UnitsPropertiesID=EFI_UnitsConversion.ToUnitsID where fromu.UnitsTagString='" + SqlEscape(fromUnits.ToLower()) + "' and tou.UnitsTagString='" + SqlEscape(toUnits.ToLower()) + "'");
			if (r.Count > 0)
			{
				decimal scale;
				decimal.TryParse(r[0][0].ToString(), out scale);
				decimal offset;
				// An unparsable or empty offset leaves offset at 0, so only the scale is applied.
				decimal.TryParse(r[0][1].ToString(), out offset);
				// The value is scaled first and the offset added after. For example, scale 1.8 and
				// offset 32 turn 100 into 212.
				convert = ((preconvertvalue * scale) + offset);
			}

			return convert;
		}

		/// <summary>
		/// Returns a list of vin and modelnumber ecuid items with match accesslevel
		/// </summary>
		/// <param name="ecuid"></param>
		/// <param name="accesslevel"></param>
		/// <returns></returns>
		public override List<object[]> GetVINAndModelNumberECUIDItems(int ecuid, int accesslevel)
		{
			// MIN collapses all matching items into one aggregate row. The other columns come from
			// whichever row SQLite picks for the group.
			string sql =
           "select MIN(D.EFI_DataItem_ID) as ID"
           + ",IFNULL(Lang.Description,IFNULL(D.DataItemUnits,'-')) as UnitTag"
           + ",IFNULL(Lang.Description,D.DataItemDescriptionAbbreviation) as DataDescriptionTag"
           + ",IFNULL(Lang.Description,IFNULL(NULLIF(D.DataItemAdditionalInformation,''),D.DataItemDescriptionAbbreviation)) as DataAdditionalInformation"
           + " from EFI_DataLabel"
           + " join EFI_DataItemInputSignal on EFI_DataLabel.EFI_DataLabel_ID=EFI_DataItemInputSignal.EFI_DataLabel_ID"
           + " join EFI_DataItem as D on EFI_DataItemInputSignal.EFI_DataItem_ID=D.EFI_DataItem_ID"
           + " left join Language as Lang on Lang.TagName=D.DataItemDescriptionAbbreviation"
           + " where EFI_DataLabel.IoMsgStartOffset+EFI_DataLabel.IoMsgBitLength<=4"
           + " and EFI_DataItemInputSignal.ECU_ID=" + ecuid.ToString() + "";
            // A positive access level keeps only items whose IsNotAccessible equals it exactly.
            // Zero or below applies no access filter. The other data item queries instead also
            // admit IsNotAccessible=0.
            if (accesslevel > 0)
            {
                sql += " and D.IsNotAccessible=" + accesslevel.ToString(); 
            }
            return Query(sql);
		}

		/// <summary>
		/// Gets all ecu units for a given ecu ecuid_id
		/// </summary>
		/// <param name="ecuid"></param>
		/// <returns></returns>
		public override List<object[]> GetAllECUID_Ids(int ecuid)
		{
			// The return value is discarded. The call is kept for its effect on the thread UI
			// culture.
			GetLanguageTableName();
			string sql = "select distinct ECU_ID FROM EFI_DataItem where EFI_Vehicle_ID=" + ecuid.ToString() + " ORDER BY ECUAddress DESC";

			return Query(sql);
		}

		/// <summary>
		/// Returns a list of ecu records (object[] rows) based on ecuid and accesslevel
		/// </summary>
		/// <param name="ecuid"></param>
		/// <param name="accesslevel"></param>
		/// <returns></returns>
		public override List<object[]> GetAllECUIDItems(int ecuid, int accesslevel)
		{
			GetLanguageTableName();
			string sql =
           "select D.EFI_DataItem_ID as ID"
           + ",IFNULL(Lang.Description,IFNULL(D.DataItemUnits,'-')) as UnitTag"
           + ",IFNULL(Lang.Description,D.DataItemDescriptionAbbreviation) as DataDescriptionTag"
           + ",IFNULL(Lang.Description,IFNULL(NULLIF(D.DataItemAdditionalInformation,''),D.DataItemDescriptionAbbreviation)) as DataAdditionalInformation"
           + ",IFNULL(Lang.Description,'!!!') as UnitsNotFound"
           + ",IFNULL(Lang.Description,'***') as DescriptionNotFound"
           + " from EFI_DataItem as D"
           + " LEFT JOIN (SELECT * FROM Language WHERE Language.TagName like 'EFI_%') as Lang on Lang.TagName=D.DataItemDescriptionAbbreviation"
           + " LEFT JOIN Units as Units ON D.DataItemUnits=Units.UnitsTagString"
           + " where D.ECU_ID=" + ecuid.ToString() + "";
            // The access rule here matches GetVINAndModelNumberECUIDItems: an exact match when the
            // level is positive, no filter otherwise.
            if (accesslevel > 0)
            {
                sql += " and D.IsNotAccessible=" + accesslevel.ToString();
            }

            sql += " ORDER BY UnitTag";

            return Query(sql);
        }

        /// <summary>
        /// Returns a dictionary of all possible enum values in the form
        /// {"uint32":"Text", "uint32":"Text"}
        /// </summary>
        /// <param name="dataitemid"></param>
        /// <returns></returns>
        public override Dictionary<int, string> GetAllEnums(int dataitemid)
		{
			Dictionary<int, string> ret = new Dictionary<int, string>();
			GetLanguageTableName();
			string sql =
            "select EFI_DetailedDataEnum.RawValue,Lang.Description"
            + " from EFI_DetailedDataEnum,Language as Lang"
            + " where EFI_DetailedDataEnum.Description=Lang.TagName and EFI_DetailedDataEnum.EFI_DataItem_ID=" + dataitemid.ToString() + "";
            // Only enum values with a matching Language row are returned. An unparsable RawValue
            // becomes key 0; of rows with the same key the last one wins.
            foreach (object[] o in Query(sql))
			{
				int k;
				string v;
				try
				{
                    int.TryParse(o[0].ToString(), out k);
                    v = o[1].ToString();
				}
				catch
				{
					k = 0;
					v = "";
				}

				ret[k] = v;
			}
			return ret;
		}

		/// <summary>
		/// Returns a dictionary of all possible enum values for a freeze frame data item in the form
		/// {"uint32":"Text", "uint32":"Text"}
		/// </summary>
		/// <param name="dataitemid"></param>
		/// <returns></returns>
		public override Dictionary<int, string> GetAllFreezeFrameEnums(int dataitemid)
		{
			return GetAllEnums(dataitemid);
		}

        /// <summary>
        /// Returns all trouble code id, dtc, and related description
        /// </summary>
        /// <returns></returns>
        public override List<object[]> GetAllTroubleCodes()
        {
            // The left join keeps codes with no translation, and their description column is null.
            return Query("select EFI_CodeSetByVehicle.EFI_CodeByApp_ID, Code,Language.Description" +
                " from EFI_CodeByEcuApplication join EFI_CodeSetByVehicle on EFI_CodeByEcuApplication.EFI_CodeByApp_ID = EFI_CodeSetByVehicle.EFI_CodeByApp_ID" +
                " join DescriptionSource as FailSource on FailSource.DescriptionSourceID = EFI_CodeSetByVehicle.CodeDescSrc_ID" +
                " left join Language on FailSource.SourceTag = Language.TagName;");
        }

        /// <summary>
        /// Returns all product lines, vehicle ids, model years, models, and brand tags that match the vehiclereleaselevel filter
        /// </summary>
        /// <param name="vehiclereleaselevel"></param>
        /// <param name="expirationdate"></param>
        /// <returns></returns>
        public override List<object[]> GetAllVehiclesSorted(int vehiclereleaselevel, string expirationdate)
        {
            return Query("select ProductLine,EFI_Vehicle.EFI_Vehicle_ID,ModelYear,Model,BrandTag"
            + " from EFI_Vehicle"
            + " join EFI_VehicleCalibrationExpirationDate on EFI_VehicleCalibrationExpirationDate.EFI_Vehicle_ID=EFI_Vehicle.EFI_Vehicle_ID"
            + " WHERE ReleaseLevel=" + vehiclereleaselevel.ToString() + " AND EFI_Vehicle.IsDefault=1 and ExpirationDate < '" + SqlEscape(expirationdate) + "'"
            + " ORDER BY ProductLine,ModelYear,Model");
        }

        /// <summary>
        /// Returns the languages table name that is based on the formatted UICulture for the current language environment
        /// </summary>
        /// <returns></returns>
        public override string GetLanguageTableName()
        {
            string table = "Language";
            string ticult = CultureInfo.CurrentUICulture.IetfLanguageTag;

            //check if uiculture is specified
            if (!string.IsNullOrEmpty(UICulture))
            {
                // Besides reading the culture, this call replaces the current thread's UI culture
                // with UICulture, so every later culture lookup on this thread, including resource
                // strings, sees the new value.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(UICulture);
                ticult = CultureInfo.CurrentUICulture.IetfLanguageTag;
            }

            // Every branch yields "Language", so all cultures read the same table. Callers still
            // depend on this call for its effect on the thread culture.
            if (ticult.ToLower().Equals("de") || ticult.ToLower().Equals("de-de") || ticult.ToLower().Equals("fr") ||
                ticult.ToLower().Equals("fr-fr") || ticult.ToLower().Equals("es") || ticult.ToLower().Equals("es-es"))
            {
                if (ticult.ToLower().Equals("de") || ticult.ToLower().Equals("de-de"))
                    table = "Language";
                else if (ticult.ToLower().Equals("fr") || ticult.ToLower().Equals("fr-fr"))
                    table = "Language";
                else if (ticult.ToLower().Equals("es") || ticult.ToLower().Equals("es-es"))
                    table = "Language";
            }
            else
            {
                table = "Language";
            }

            return table;
        }

        public override string GetLanguage()
        {
            string result = CultureInfo.CurrentUICulture.IetfLanguageTag;

            //check if uiculture is specified
            if (!string.IsNullOrEmpty(UICulture))
            {
                // This sets the thread UI culture, the same as in GetLanguageTableName.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(UICulture);
                result = CultureInfo.CurrentUICulture.IetfLanguageTag;
            }

            // Only de, de-de, fr, fr-fr, es and es-es pass through, compared case-insensitively.
            // Any other tag, such as "de-AT", is reported as "en-US".
            if (!(result.ToLower().Equals("de") || result.ToLower().Equals("de-de") || result.ToLower().Equals("fr") ||
                result.ToLower().Equals("fr-fr") || result.ToLower().Equals("es") || result.ToLower().Equals("es-es")))
            {
                result = "en-US";
            }

            return result;
        }
        /// <summary>
        /// Return the CAN ID for the given ecu id in int
        /// </summary>
        /// <param name="ecuid"></param>
        /// <returns></returns>
        public override int GetCanId(int ecuid)
        {
            // Only the first matching data item's address is used.
            List<object[]> data = Query("SELECT EFI_DataItem.ECUAddress FROM EFI_DataItem WHERE EFI_DataItem.EFI_ECU_ID=" + ecuid.ToString());
            int ad = 0;

            if (data.Count > 0)
            {
                // ECUAddress is stored as hex text. For example, "18" becomes 24. A conversion
                // failure is logged and the method returns 0.
                try { ad = System.Convert.ToInt32(data[0][0].ToString(), 16); }
                catch (Exception ex) { Logger.ErrorException("Error converting ECUAddress of ecuid: " + ecuid.ToString() + " to integer", ex); }
            }
            else
            {
                Logger.Warn("No corresponding CANID for ECU id={0}" + ecuid.ToString());
            }
            return ad;
        }

        /// <summary>
        /// Return the primary ECU id for the given vehicle id in int
        /// </summary>
        /// <param name="vehicleId"></param>
        /// <returns></returns>
        public override int GetPrimaryEcuId(int vehicleId)
        {
            List<object[]> data = Query("SELECT EFI_Vehicle.EFI_ECU_ID FROM EFI_Vehicle WHERE EFI_Vehicle.EFI_Vehicle_ID=" + vehicleId.ToString());
            int ecuId = 0;

            if (data.Count > 0)
            {
                // The column value is converted directly rather than through a string. Failure is
                // logged and the method returns 0.
                try { ecuId = System.Convert.ToInt32(data[0][0]); }
                catch (Exception ex) { Logger.ErrorException("Error converting ECUId of Vehicle: " + vehicleId.ToString() + " to integer", ex); }
            }
            else
            {
                Logger.Warn("No corresponding CANID for Vehicle id: " + vehicleId.ToString());
            }
            return ecuId;
        }

        /// <summary>
        /// Returns the vehicle enhanced access level for a given vehicle id
        /// </summary>
        /// <param name="vehicleId"></param>
        /// <returns></returns>
        public override int GetEnhancedAccessForVehicleId(int vehicleId)
        {
            Logger.Warn("No corresponding Enhanced Access level for Vehicle id: " + vehicleId.ToString());
            return 0;
        }

        /// <summary>
        /// Returns the ECU start address for the ECU matching the fieldnametag condition
        /// </summary>
        /// <param name="ecu"></param>
        /// <param name="fieldnametag"></param>
        /// <returns></returns>
        public override string GetEcuIdFieldIndex(int ecu, string fieldnametag)
        {
            string ch = "ECUInstanceStartAddress";

            // fieldnametag forms the whole WHERE clause. The ecu argument is not used in the
            // query.
            string sql = "select " + ch + " from EFI_ECU where " + fieldnametag + "";

            List<object[]> r = Query(sql);

            if (r.Count > 0)
            {
                return r[0][0].ToString();
            }

            return "";
        }

        /// <summary>
        /// Returns the ECU data length for the ECU matching the fieldnametag condition
        /// </summary>
        /// <param name="ecu"></param>
        /// <param name="fieldnametag"></param>
        /// <returns></returns>
        public override int GetEcuIdDataLength(int ecu, string fieldnametag)
        {
            string ch = "ECUInstanceDataLength";

            // fieldnametag forms the whole WHERE clause. An empty result or an unparsable length
            // returns 0.
            string sql = "select " + ch + " from EFI_ECU where " + fieldnametag + "";

            List<object[]> r = Query(sql);
            int ret;
            if (r.Count > 0)
            {
                try
                {
                    // ECUInstanceDataLength is parsed as decimal, unlike the hex ECUAddress in
                    // GetCanId.
                    ret = System.Convert.ToInt32(r[0][0].ToString(), 10);
                }
                catch
                {
                    ret = 0;
                }
            }
            else
            {
                return 0;
            }

            return ret;
        }

        /// <summary>
        /// Returns a pipe string of the type to display an ECU field.  Eg "uint8" converts as hex|decimal
        /// </summary>
        /// <param name="ecu"></param>
        /// <param name="fieldnametag"></param>
        /// <returns></returns>
        public override string GetEcuIdDisplayAsFunction(int ecu, string fieldnametag)
        {
            string ch = "ECUInstanceDisplayMethod";
            // fieldnametag forms the whole WHERE clause. No match returns "".
            string sql = "select " + ch + " from EFI_ECU where " + fieldnametag + "";

            List<object[]> r = Query(sql);
            if (r.Count > 0)
            {
                return r[0][0].ToString();
            }

            return "";
        }

        /// <summary>
        /// Returns the ECU data (row from and EcuRoot db) from an ECU id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public override object[] GetEcuIdRow(int id)
        {
            GetLanguageTableName();
            string sql =
            "select EFI_ECU_ID as ID,EFI_Vehicle_ID,Application_ID" +
            ",IFNULL(Lang.Description,'Invalid Tag Applied') as ECUInstanceDescription" +
            ",IFNULL(LangStatus.Description, 'Invalid Tag Applied') as ECUInstanceStatus" +
            ",ECUInstanceStartAddress,ECUInstanceDataLength,ECUInstanceDisplayMethod" +
            ",IFNULL(Status.ECUInstanceStatusType,'Error') as ECUInstanceStatusType" +
            " from EFI_ECU" +
            " left join Language as Lang on Lang.TagName=EFI_ECU.ECUInstanceDescriptionTag" +
            " left join Language as LangStatus on LangStatus.TagName=EFI_ECU.ECUInstanceStatusTag" +
            " left join EFI_ECUInstanceStatusTable as Status ON EFI_ECU.ECUInstanceStatusType = Status.EFI_ECUInstanceStatus_id" +
            " Where EFI_ECU_ID=" + id.ToString() + "";

            return Query(sql)[0];
        }

        /// <summary>
        /// Returns basic ECU info from the EFI_ECU_ID tables.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public override object[] GetEcuInfo(int id)
        {
            string sql =
            "select EFI_ECU.EFI_ECU_ID,Language.Description,EFI_ECU.EFI_ECU_ID" +
            " FROM EFI_ECU" +
            " left join Language on EFI_ECU.ECUInstanceDescriptionTag=Language.TagName" +
            " where EFI_ECU_ID=" + id.ToString() + "";

            return Query(sql)[0];
        }


        /// <summary>
        /// Returns list of int ids that the vehicle should be in for Page Max Compatibility
        /// </summary>
        /// <param name="vehicleId"></param>
        /// <returns></returns>
        public override List<int> VehicleShouldBeInGroups(int vehicleId)
        {
            return null;
        }

        public override List<int> VehicleIsInGroups(int ecuid, string fieldname, string fieldvalue)
        {
            return null;
        }

        /// <summary>
        /// Returns bool whether a vehicle has a procedure mapping for page max compat
        /// </summary>
        /// <param name="vehicleId"></param>
        /// <param name="procedure"></param>
        /// <returns></returns>
        public override bool VehicleHasProcedureMapping(int vehicleId, string procedure)
        {
            return false;
        }

        /// <summary>
        /// Returns bool whether a vehicle supports procedure - ProcedureMapping Page Max comp
        /// </summary>
        /// <param name="vehicleId"></param>
        /// <param name="procedure"></param>
        /// <returns></returns>
        public override bool VehicleSupportsProcedure(int vehicleId, string procedure)
        {
            return false;
        }

        /// <summary>
        /// Returns all installation and service docs for a given vehicle id.  Used in IsoUserManual Page Max compat only
        /// </summary>
        /// <param name="vehicleid"></param>
        /// <returns></returns>
        public override string[] GetManualsForVehicle(int vehicleid, string document_type)
        {
            return null;
        }

        public override List<object[]> GetDataItems(int address)
        {
            GetLanguageTableName();
            string sql =
            "select DataItem_ID as ID"
            + " ,IFNULL(Lang.Description,IFNULL(DataItemUnits,'-')) as UnitTag"
            + " ,TagName as DataItemDescriptionTag"
            + " ,IFNULL(Lang.Description,IFNULL(NULLIF(DataItemAdditionalInformation,''),DataItemDescriptionAbbreviation)) as DataAdditionalInformation"
            + " from EFI_DataItem as DI"
            + " LEFT JOIN (select TagName,Description from Language where Language.TagName like 'EFI_%') as Lang on Lang.TagName=DI.DataItemDescriptionAbbreviation"
            + " LEFT JOIN EFI_UnitsByEFI_Unit ON DI.EFI_Units_ID=EFI_UnitsByEFI_Unit.UnitsPropertiesID"
            + " where DI.RequestID=" + address.ToString() + "";
            List<object[]> r = Query(sql);
            if (r.Count > 0)
            {
                // No rows return null, not an empty list.
                return r;
            }
            return null;
        }

        /// <summary>
        /// Returns the RequestID given a dataitem ID
        /// </summary>
        /// <param name="from"></param>
        /// <returns></returns>
        public override int RequestIDForDataItemsId(int from)
        {
            string sql = "select RequestID from EFI_DataItem where EFI_DataItem_ID=" + from.ToString() + "";
            List<object[]> r = Query(sql);
            // The first matching row is used. No row or an unparsable value returns 0.
            if (r.Count > 0)
            {
                int i = 0;
                int.TryParse(r[0][0].ToString(), out i);
                return i;
            }
            return 0;
        }

        /// <summary>
        /// Returns the DataItem ID given a RequestID
        /// </summary>
        /// <param name="from"></param>
        /// <returns></returns>
        public override int DataItemsIdForRequestID(int from)
        {
            string sql = "select EFI_DataItem_ID from EFI_DataItem where RequestID=" + from.ToString() + "";
            List<object[]> r = Query(sql);
            // Several items may share a RequestID, and only the first row's id is returned. No
            // match returns 0.
            if (r.Count > 0)
            {
                int i = 0;
                int.TryParse(r[0][0].ToString(), out i);
                return i;
            }
            return 0;
        }

        /// <summary>
        /// Returns information to give users for reflashing adapters
        /// </summary>
        /// <param name="moduleid"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public override string FentanexSoftwareId(int moduleid, string key)
        {
            return "";
        }

        /// <summary>
        /// Sets information in the database for a firmware update
        /// </summary>
        /// <param name="moduleid"></param>
        /// <param name="key"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        public override bool UpdateFentanexSoftwareId(int moduleid, string key, string filename)
        {
            return false;
        }

        /// <summary>
        /// Returns all groups a vehicle is a part of (page max)
        /// </summary>
        /// <param name="vehicleId"></param>
        /// <returns></returns>
        public override List<object[]> InjectorGroupForVehicleId(int vehicleId)
        {
            return null;
        }

        /// <summary>
        /// Returns if an injector part number belongs to an injector group number (page max)
        /// </summary>
        /// <param name="injectorpartnumber"></param>
        /// <param name="injectorgroupnumber"></param>
        /// <returns></returns>
        public override bool InjectorPartNumberIsInGroup(string injectorpartnumber, string injectorgroupnumber)
        {
            return false;
        }

        /// <summary>
        /// Helper to open a db connection
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        protected override IDbConnection GetOpenConnection(string connectionString)
        {
            // One connection is opened on first use and reused after that. The field is only
            // replaced while IsConnected is false.
            if (!(IsConnected))
            {
                try
                {
                    SQLiteConnection dbConnection = new SQLiteConnection(ConnectionString);
                    dbConnection.Open();
                    _connection = dbConnection;
                    return _connection;
                }
                catch (Exception ex)
                {
                    throw;
                }
            }

            return _connection;
        }

        /// <summary>
        /// Escapes a value for use inside a quoted SQL string literal
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlEscape(string value)
        {
            // Doubles each single quote so the value stays inside a quoted SQL literal. For
            // example, O'Neil becomes O''Neil. Null is returned unchanged.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}

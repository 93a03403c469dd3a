using System;
using System.Collections.Generic;
using System.Globalization;
using PRIVIVAN.Data;
using PRIVIVANVehicle.ECU;

namespace PRIVIVANVehicle
{
	/// <summary>Called after each trouble code poll of one ECU (ecu is the IECU).</summary>
	public delegate void TroubleCodesUpdateHandler(object ecu, List<TroubleCode> troubleCodes);

	/// <summary>Called when a polled data item changes its value (sender is the owning IECU).</summary>
	public delegate void DataItemChangedHandler(object sender, DataItemDescriptor dataItem);

	/// <summary>One trouble code reported by an ECU.</summary>
	public class TroubleCode
	{
		public TroubleCode(IECU ecu, int id, string codeNumber, string description, string statusString, string gdStatusString)
		{
			Ecu = ecu;
			Id = id;
			CodeNumber = codeNumber;
			Description = description;
			StatusString = statusString;
			GDStatusString = gdStatusString;
		}

		public int Id { get; private set; }
		public string CodeNumber { get; private set; }
		public string Description { get; private set; }
		public string StatusString { get; private set; }
		public string GDStatusString { get; private set; }
		public IECU Ecu { get; private set; }

		/// <summary>J1939 suspect parameter number and failure mode the code was read as.</summary>
		public int SPN { get; internal set; }
		public int FMI { get; internal set; }

		public override string ToString()
		{
			return CodeNumber + " " + StatusString;
		}
	}

	/// <summary>Common part of live data items and freeze frame values.</summary>
	public class DataItemBase
	{
		public int Id { get; internal set; }
		public string NameTag { get; internal set; }
		public string Name { get; internal set; }
		public string Description { get; internal set; }
		public string DefaultUnit { get; internal set; }
		public string Value { get; internal set; }
	}

	/// <summary>A live data item of an ECU; Value holds the last reading in the default unit.</summary>
	public class DataItemDescriptor : DataItemBase
	{
		public bool Active { get; set; }

		public decimal DecimalValue
		{
			get
			{
				decimal d;
				return decimal.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0m;
			}
		}

		/// <summary>The value converted to the unit system of the data layer's Units setting.</summary>
		public string UnitsConvertedValueString(IDataLayer dataLayer)
		{
			return UnitsConversion.ConvertedValueString(dataLayer, Id, DefaultUnit, Value);
		}

		/// <summary>The unit the converted value is given in.</summary>
		public string ConvertedUnitString(IDataLayer dataLayer)
		{
			return UnitsConversion.ConvertedUnitString(dataLayer, Id, DefaultUnit);
		}
	}

	/// <summary>One value of a freeze frame (snapshot) record.</summary>
	public class FreezeFrameItem : DataItemBase
	{
	}

	/// <summary>An error reported by an ECU (refusal of a request).</summary>
	public class ECUError
	{
		public ECUError(string description)
		{
			Description = description;
		}

		public string Description { get; private set; }

		public override string ToString()
		{
			return Description;
		}
	}

	/// <summary>
	/// Unit conversion of data items. A data item's DefaultUnit is the unit its value is decoded in;
	/// EFI_DataItem.UnitsToBeConvertedTagString (DataItemsMapToUnits) names the unit it is shown in
	/// when the data layer's Units setting is not metric. EFI_UnitsConversion gives the scale and offset.
	/// </summary>
	public static class UnitsConversion
	{
		/// <summary>Data layer used by the overload without one (set by the vehicle).</summary>
		internal static IDataLayer DataLayer;

		public static string ConvertedUnitString(int dataItemId, string defaultUnit)
		{
			return ConvertedUnitString(DataLayer, dataItemId, defaultUnit);
		}

		internal static bool IsMetric(IDataLayer dataLayer)
		{
			string units = dataLayer == null || dataLayer.Units == null ? "" : dataLayer.Units.Trim().ToLowerInvariant();
			return units == "" || units == "metric" || units == "si";
		}

		/// <summary>Target unit of a data item under the current Units setting, or null when it keeps its default unit.</summary>
		internal static string TargetUnit(IDataLayer dataLayer, int dataItemId, string defaultUnit)
		{
			if (dataLayer == null || IsMetric(dataLayer) || string.IsNullOrEmpty(defaultUnit))
				return null;
			try
			{
				List<object[]> map = dataLayer.DataItemsMapToUnits(dataItemId);
				if (map == null || map.Count == 0 || map[0][0] == null)
					return null;
				string to = map[0][0].ToString();
				if (to == "" || to.Equals(defaultUnit, StringComparison.OrdinalIgnoreCase))
					return null;
				return to;
			}
			catch (Exception)
			{
				return null;
			}
		}

		internal static string ConvertedUnitString(IDataLayer dataLayer, int dataItemId, string defaultUnit)
		{
			return TargetUnit(dataLayer, dataItemId, defaultUnit) ?? defaultUnit;
		}

		internal static string ConvertedValueString(IDataLayer dataLayer, int dataItemId, string defaultUnit, string value)
		{
			decimal d;
			if (value == null || !decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
				return value;
			string to = TargetUnit(dataLayer, dataItemId, defaultUnit);
			if (to == null)
				return value;
			decimal converted = dataLayer.UnitConvert(d, defaultUnit, to);
			return decimal.Round(converted, 3).ToString("0.###", CultureInfo.InvariantCulture);
		}
	}

	/// <summary>Tokens of the replies to the guided-diagnostics page and the not-available marker of a value.</summary>
	public static class ErrorCodes
	{
		public const string SUCCESS = "SUCCESS";
		public const string NOT_AVAILABLE = "N/A";
		public const string TAG = "TAG=";
		public const string UNITS = "UNITS=";
		public const string VALUE = "VALUE=";
		public const string TILDE = "~";
		public const string DESCRIPTION = "DESCRIPTION=";
		public const string SEMICOLON = ";";
	}
}

using System.Collections.Generic;
using NLog;
using PRIVIVAN.Data;
using PRIVIVAN.DNL2.Core;

namespace PRIVIVANVehicle.ECU
{
	/// <summary>Engine controller on J1939.</summary>
	public class ECU_Engine_Brivetia_J1939 : ECUBase
	{
		internal ECU_Engine_Brivetia_J1939(IDataLayer dataLayer, Logger log, int accessLevel, int vehicleId, int ecuDbId, string description, byte address, EngineType engineType)
			: base(dataLayer, log, accessLevel, vehicleId, ecuDbId, description, address, engineType)
		{
		}

		/// <summary>The last refusal reported by the ECU, null if none.</summary>
		public ECUError LastECUError { get { return LastError; } }
	}

	/// <summary>Generic engine controller (the one the detection probes talk to, and any ECU the database does not define).</summary>
	public class ECU_Engine_Brivetia_MSE : ECUBase
	{
		internal ECU_Engine_Brivetia_MSE(IDataLayer dataLayer, Logger log, int accessLevel, int vehicleId, int ecuDbId, string description, byte address, EngineType engineType)
			: base(dataLayer, log, accessLevel, vehicleId, ecuDbId, description, address, engineType)
		{
		}

		/// <summary>Identification of the ECU read from it: its fields by tag, and the component serial, model and part number.</summary>
		public Dictionary<string, string> ECUIDs
		{
			get
			{
				Dictionary<string, string> ids = EcuId.GetECUIDList(_accessLevel, true);
				if (ComponentSerial != null)
				{
					ids["serial"] = ComponentSerial;
					ids["model"] = ComponentModel;
					ids["spec"] = PartNumber;
				}
				return ids;
			}
		}
	}
}

using System.Collections.Generic;
using PRIVIVAN.DNL2.Core;

namespace PRIVIVANVehicle.ECU
{
	/// <summary>Link and readiness state of an ECU.</summary>
	public enum ECUStateEnum
	{
		/// <summary>Not logged in (no adapter, or the ECU did not answer).</summary>
		NotConnected,
		/// <summary>Logged in: the ECU answered its identification.</summary>
		ECUOnAndReady,
		/// <summary>Logged in and its data items are being kept current.</summary>
		Stable
	}

	/// <summary>An ECU of the vehicle and every operation the program runs on it.</summary>
	public interface IECU
	{
		int ECUDBIdentifier { get; }
		string Description { get; }
		EngineType EngineType { get; }
		ECUStateEnum ECUState { get; }
		ECUId EcuId { get; }
		List<TroubleCode> TroubleCodes { get; }
		List<DataItemDescriptor> DataItems { get; }

		List<TroubleCode> GetTroubleCodes();
		bool ClearTroubleCodes();
		void StopUpdatingTroubleCodes();
		void StartUpdatingDataItems();
		void StopUpdatingDataItems();
		string GetDataItemValueByDescription(string description, int accessLevel);
		List<FreezeFrameItem> GetDTCSnapshotRecord(int recordNumber, TroubleCode troubleCode);
		bool RunOutputStateTest(int p1, int p2, int p3, int p4);
		string GetEngineHours();
		string EngineSerialNumber();
		bool ECUReset(byte group, byte mask);
		bool WriteCalibrationId(byte[] value);
		bool WriteIDValue(string tagName, byte[] value);
		string ReadIDValue(string tagName);
		byte[] ReadHistogramObject(int objectNumber);

		/// <summary>Reads and checks an image file (Intel HEX) for the next Reflash of that flash type (FlashTypes); throws on an unusable file.</summary>
		void LoadImageFile(int flashType, string fileSpec);
		/// <summary>Flashes the loaded image: progress(ReflashState, percent of that state); error(exception or null, message) on failure.</summary>
		bool Reflash(int flashType, System.Action<byte, float> progress, System.Action<System.Exception, string> error);
	}
}

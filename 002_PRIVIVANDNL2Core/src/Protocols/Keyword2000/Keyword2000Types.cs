using System;

namespace PRIVIVAN.DNL2.Core.Protocols.Keyword2000
{
    /// <summary>
    /// KWP2000 service identifiers (ISO 14230-3); a positive response is the service + 0x40.
    /// </summary>
    public enum Service : byte
    {
        StartDiagnosticSession = 0x10,
        ECUReset = 0x11,
        ReadFreezeFrameData = 0x12,
        ReadDiagnosticTroubleCodes = 0x13,
        ClearDiagnosticInformation = 0x14,
        ReadStatusOfDiagnosticTroubleCodes = 0x17,
        ReadDTCByStatus = 0x18,
        ReadECUIdentification = 0x1A,
        StopDiagnosticSession = 0x20,
        ReadDataByLocalIdentifier = 0x21,
        ReadDataByID = 0x22,
        ReadMemoryByAddress = 0x23,
        SecurityAccess = 0x27,
        DynamicallyDefineLocalIdentifier = 0x2C,
        WriteDataByCommonIdentifier = 0x2E,
        InputOutputControlByCommonIdentifier = 0x2F,
        InputOutputControlByLocalIdentifier = 0x30,
        RoutineControl = 0x31,
        StopRoutineByLocalIdentifier = 0x32,
        RequestRoutineResultsByLocalIdentifier = 0x33,
        RequestDownload = 0x34,
        RequestUpload = 0x35,
        TransferData = 0x36,
        RequestTransferExit = 0x37,
        WriteDataByLocalIdentifier = 0x3B,
        WriteMemoryByAddress = 0x3D,
        TesterPresent = 0x3E,
        NegativeAcknowlege = 0x7F,
        StartCommunication = 0x81,
        StopCommunication = 0x82,
        AccessTimingParameters = 0x83,
    }

    /// <summary>
    /// The format bits A1 A0 at the top of a KWP2000 frame's first byte.
    /// </summary>
    public enum MessageFormat
    {
        NoAddressInformation = 0,
        ExceptionMode = 1,
        PhysicalAddressing = 2,
        FunctionalAddressing = 3,
    }

    public enum LengthByteMode
    {
        Default,
        AlwaysSend,
        OnlySendIfNeeded,
    }

    public class Kw2000TimeoutException : Exception
    {
        public Keyword2000Packet Packet { get; private set; }

        public Kw2000TimeoutException(string message, Keyword2000Packet packet) : base(message)
        {
            Packet = packet;
        }
    }

    public class Kw2000NackException : Exception
    {
        public Keyword2000Packet Response { get; private set; }
        public Keyword2000Packet Request { get; private set; }

        public Kw2000NackException(string message, Keyword2000Packet received, Keyword2000Packet sent) : base(message)
        {
            Response = received;
            Request = sent;
        }
    }
}

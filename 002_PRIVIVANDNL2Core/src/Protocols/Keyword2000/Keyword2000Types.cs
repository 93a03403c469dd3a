using System;

namespace PRIVIVAN.DNL2.Core.Protocols.Keyword2000
{
    /// <summary>
    /// KWP2000 service identifiers (ISO 14230-3) the callers name; a positive response is the
    /// service + 0x40.
    /// </summary>
    public enum Service : byte
    {
        ReadDataByLocalIdentifier = 0x21,
        ReadDataByID = 0x22,
        RoutineControl = 0x31,
        TesterPresent = 0x3E,
        NegativeAcknowlege = 0x7F,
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
        public Kw2000TimeoutException(string message, Keyword2000Packet packet) : base(message)
        {
        }
    }

    public class Kw2000NackException : Exception
    {
        public Keyword2000Packet Response { get; private set; }

        public Kw2000NackException(string message, Keyword2000Packet received, Keyword2000Packet sent) : base(message)
        {
            Response = received;
        }
    }
}

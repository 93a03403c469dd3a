using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PRIVIVAN.DNL2.Core
{
    /// <summary>
    /// One whole frame: Packet is the raw form, Payload the part after the frame's own header.
    /// </summary>
    public interface IPacket
    {
        byte[] Packet { get; }
        byte[] Payload { get; }
    }

    /// <summary>
    /// The link an engine talks through; SLDevice frames Send(flag, data) by its active engine.
    /// </summary>
    public interface IComLink
    {
        event EventHandler<PacketReceivedEventArgs> DataReceived;
        void Send(byte flag, byte[] data);
    }

    /// <summary>
    /// An adapter on one endpoint (SLDevice); nothing is called through it.
    /// </summary>
    public interface ISLDevice : IComLink
    {
    }

    /// <summary>
    /// Settings an engine is started with (addresses, bus, format); each engine defines its own.
    /// </summary>
    public interface IEngineStartup
    {
    }

    public interface IProtocolEngine : IDisposable
    {
        EngineType EngineType { get; }
        void Initialize(IComLink link, IEngineStartup startup);
    }

    public class PacketReceivedEventArgs : EventArgs
    {
        private IPacket _data;

        public IPacket Data { get { return _data; } }

        public PacketReceivedEventArgs(IPacket packet)
        {
            _data = packet;
        }
    }

    public class PacketSentEventArgs : EventArgs
    {
        private IPacket _data;

        public IPacket Data { get { return _data; } }

        public PacketSentEventArgs(IPacket packet)
        {
            _data = packet;
        }
    }

    /// <summary>
    /// Protocol kinds (how SLDevice frames an engine's data) and the engine families the program
    /// tells ECUs apart by.
    /// </summary>
    public enum EngineType
    {
        CAN,
        Iso15765,
        J1939,
        Iso14229,
        KW2000,
        MSE,
        Cummins,
        Mercedes,
        Thor_3014,
        Display_Engine,
    }

    /// <summary>
    /// Adapter bus; the value goes in the low nibble of the frame flag.
    /// </summary>
    public enum BusNumber : byte
    {
        Bus0 = 0,
        Bus1 = 1,
    }

    public class UpdateFirmwareProgressArgs : EventArgs
    {
        public enum UpdateStatus
        {
            InProgress,
            Successful,
            FailedInvoke,
            FailedWrite,
            FailedComplete,
        }

        public UpdateStatus Status { get; private set; }
        public int Percent { get; private set; }

        public UpdateFirmwareProgressArgs(UpdateStatus status, int percent)
        {
            Status = status;
            Percent = percent;
        }
    }

    public class DeviceStateChangedArgs : EventArgs
    {
        public enum DeviceState
        {
            Connected,
            Disconnected,
        }

        public DeviceState State { get; private set; }

        public DeviceStateChangedArgs(DeviceState state)
        {
            State = state;
        }
    }

    /// <summary>
    /// The library's loggers: library, adapter traffic, CAN and J1939.
    /// </summary>
    public static class Log
    {
        public static NLog.Logger GetLibLog() { return NLog.LogManager.GetLogger("PRIVIVAN.DNL2.Lib"); }
        public static NLog.Logger GetComLog() { return NLog.LogManager.GetLogger("PRIVIVAN.DNL2.Com"); }
        public static NLog.Logger GetCANLog() { return NLog.LogManager.GetLogger("PRIVIVAN.DNL2.CAN"); }
        public static NLog.Logger GetJ1939Log() { return NLog.LogManager.GetLogger("PRIVIVAN.DNL2.J1939"); }
    }

    public static class Utility
    {
        /// <summary>
        /// Bytes as space-separated hex pairs, e.g. "00 0A FF"; null gives "".
        /// </summary>
        public static string ToHexString(byte[] data)
        {
            if (data == null)
                return "";
            StringBuilder sb = new StringBuilder(data.Length * 3);
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0)
                    sb.Append(' ');
                sb.Append(data[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Names a field or property with its external (settings) name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class PRIVIVANNameAttribute : Attribute
    {
        public PRIVIVANNameAttribute(string name)
        {
        }
    }

    public static class DNLReflection
    {
        /// <summary>
        /// The class-level attributes of type T on the type (inherited ones included).
        /// </summary>
        public static List<T> FindAttribute<T>(Type type) where T : Attribute
        {
            return type.GetCustomAttributes(typeof(T), true).Cast<T>().ToList();
        }
    }
}

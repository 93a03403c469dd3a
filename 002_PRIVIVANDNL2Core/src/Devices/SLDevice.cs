/*
 * Drives a device through a generic endpoint: it frames commands into packets, forwards received
 * packets and matches replies to pending requests. Connect creates a fresh TEndPoint and
 * subscribes to it. Each received chunk is split into a 4-byte header and a body, raised as
 * DataReceived, then offered to ReleaseBlockedSend to complete the single SendAndWait tracked in
 * _syncBlock. UpdateFirmware runs on the thread pool and reports only through a progress callback.
 * It sends a reflash command, reconnects or waits, writes 512-byte chunks each prefixed with a
 * big-endian offset, then signals completion. Send(byte, byte[]) uses the active protocol engine's
 * type to decide how raw data is wrapped into a command packet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PRIVIVAN.DNL2.Core.EndPoints;
using CommTool;
using NLog;

namespace PRIVIVAN.DNL2.Core.Devices
{
    public class SLDevice<TEndPoint> : ISLDevice, IComLink where TEndPoint : IComEndPoint, new()
    {
        /// <summary>
        /// Null until Connect, replaced on every Connect and reset to default by Disconnect.
        /// </summary>
        public TEndPoint _endPoint;

        /// <summary>
        /// Set after the endpoint's Connect returns; it is not updated from endpoint state events.
        /// </summary>
        bool _connected;
        public bool Connected { get { return _connected; } }

        /// <summary>
        /// Set by GetProtocolEngine; BuildProtocolPacket throws while it is null.
        /// </summary>
        IProtocolEngine _activeEngine;
        public IProtocolEngine ActiveEngine { get { return _activeEngine; } }

        /// <summary>
        /// The one request awaiting a reply. SendAndWait sets and clears it, while
        /// ReleaseBlockedSend reads it on the endpoint's receive callback.
        /// </summary>
        SyncronousSendBlock _syncBlock;
        public event EventHandler<PacketReceivedEventArgs> DataReceived;

        /// <summary>
        /// Kept so UpdateFirmware can reconnect the same endpoint with the same settings.
        /// </summary>
        EndPointInfo _connectedEndPointInfo;

        bool _clearDataBuffer = false;

        public EndPointInfo ConnectedDeviceInfo
        {
            get
            {
                return _connectedEndPointInfo;
            }
        }

        public SLDevice()
        {
            _connected = false;
        }

        /// <summary>
        /// Replaced with the caller's handler on each UpdateFirmware call, with
        /// firmwareUpdateProgress appended after it.
        /// </summary>
        private event EventHandler<UpdateFirmwareProgressArgs> UpdateFirmwareProgress;
        public event EventHandler<DeviceStateChangedArgs> DeviceStateChanged;

        /// <summary>
        /// Any previous endpoint is torn down first. Handlers are attached before the endpoint's
        /// Connect so events raised during connecting are delivered. If that Connect throws,
        /// _endPoint stays assigned but _connected stays false.
        /// </summary>
        public void Connect(EndPointInfo endPointInfo)
        {
            if (_endPoint != null)
                Disconnect();

            _endPoint = new TEndPoint();
            _endPoint.DataAvailable += _endPoint_DataReceived;
            _endPoint.DeviceStateChanged += _endPoint_DeviceStateChanged;
            _endPoint.Connect(endPointInfo);
            this._connectedEndPointInfo = endPointInfo;
            _connected = true;
        }

        /// <summary>
        /// Handlers are detached before Dispose so the disposed endpoint cannot call back into this
        /// device.
        /// </summary>
        public void Disconnect()
        {
            if (_endPoint != null)
            {
                if (_endPoint.Connected)
                    _endPoint.Disconnect();
                _endPoint.DataAvailable -= _endPoint_DataReceived;
                _endPoint.DeviceStateChanged -= _endPoint_DeviceStateChanged;
                _endPoint.Dispose();
                this._connectedEndPointInfo = null;
                _endPoint = default(TEndPoint);
            }
            _connected = false;
        }

        /// <summary>
        /// The new engine gets this device as its link and becomes the active engine, which changes
        /// how Send(byte, byte[]) frames data.
        /// </summary>
        public TEngine GetProtocolEngine<TEngine>(IEngineStartup startup) where TEngine : class, IProtocolEngine, new()
        {
            TEngine engine = new TEngine();
            engine.Initialize(this, startup);

            _activeEngine = engine;
            return engine;
        }

        /// <summary>
        /// Call only after Connect, because _endPoint is dereferenced directly.
        /// </summary>
        public void FlushReceiveBuffers()
        {
            _clearDataBuffer = true;
            _endPoint.FlushReceiveBuffers();
        }

        /// <summary>
        /// Runs the action up to 1 + numRetries times, for example 3 attempts for numRetries 2. A
        /// 150 ms pause follows every failed attempt, the last one included. If all attempts fail,
        /// the last exception is rethrown; with numRetries 0 there is one attempt and no pause.
        /// </summary>
        public void SendAndWaitWithRetry(int numRetries, Action action)
        {
            bool succeed = false;
            Exception exFinal = null;
            for (int i = 0; i < 1 + numRetries; i++)
                try
                {
                    action();
                    succeed = true;
                    break;
                }
                catch (Exception ex)
                {
                    exFinal = ex;
                }
                finally
                {
                    if (!succeed && numRetries > 0)
                    {
                        // The event is never set, so this is a plain 150 ms wait.
                        using (AutoResetEvent evt = new AutoResetEvent(false))
                            evt.WaitOne(150); // add some delay between retries, ulgy yes but it works...
                    }
                }

            if (!succeed)
                throw exFinal;
        }

        /// <summary>
        /// Returns at once; success or failure is known only through the progress handler.
        /// </summary>
        public void UpdateFirmware(byte[] image, EventHandler<UpdateFirmwareProgressArgs> progress)
        {
            UpdateFirmwareProgress = progress;
            UpdateFirmwareProgress += firmwareUpdateProgress;

            //Start the async method
            ThreadPool.QueueUserWorkItem((object state) =>
            {
                int packetSize;

                try
                {
                    // A null _endPoint makes GetType throw, which is reported as FailedComplete.
                    // For this endpoint type PipeAutoClearStall stays off until
                    // firmwareUpdateProgress sees a final status.
                    if (_endPoint.GetType() == typeof(PRIVIVAN.DNL2.Core.EndPoints.ACDMEndPoint))
                    {
                        (_endPoint as PRIVIVAN.DNL2.Core.EndPoints.ACDMEndPoint).PipeAutoClearStall = false;
                    }
                }
                catch (Exception ex)
                {
                    Log.GetLibLog().LogException(LogLevel.Error, "UpdateFirmware fail, no _endPoint defined.", ex);
                    OnUpdateFirmwareProgress(this, new UpdateFirmwareProgressArgs(UpdateFirmwareProgressArgs.UpdateStatus.FailedComplete, 100));
                    return;
                }

                try
                {
                    // Three attempts; if all fail the error is only logged and the image is still
                    // written.
                    SendAndWaitWithRetry(2, () =>
                    {
                        SendAndWait(SLDeviceCommand.InvokeReflash, new byte[] { }, 1000);
                    });
                }
                catch (Exception ex)
                {
                    Log.GetLibLog().LogException(LogLevel.Error, "UpdateFirmware InvokeReflash failed, continuing anyway.", ex);
                }

                // reconnect on cdc for remaining updates to avoid timeout
                if (this._endPoint.GetType().Equals(typeof(BrivetiaBluetoothEndPoint)) || this._endPoint.GetType().Equals(typeof(SolneraBluetoothEndPoint)) || this._endPoint.GetType().Equals(typeof(RensarenBluetoothEndPoint)))
                {
                    // For the three Bluetooth endpoint types, the same endpoint instance is
                    // disconnected, left for 10 s and reconnected with the saved info. A failed
                    // reconnect ends the update with FailedInvoke.
                    var epInfo = this._connectedEndPointInfo;
                    Log.GetLibLog().Debug("Disconnecting endpoint...");
                    try
                    {
                        this._endPoint.Disconnect();
                    }
                    catch (Exception e)
                    {
                        Log.GetLibLog().LogException(LogLevel.Error, "UpdateFirmware disconnect failed, continuing anyway...", e);
                    }
                    System.Threading.Thread.Sleep(10000);
                    Log.GetLibLog().Debug("Reconnecting endpoint...");
                    try
                    {
                        this._endPoint.Connect(epInfo);
                    }
                    catch (Exception e)
                    {
                        Log.GetLibLog().LogException(LogLevel.Error, "UpdateFirmware Connect failed.", e);
                        OnUpdateFirmwareProgress(this, new UpdateFirmwareProgressArgs(UpdateFirmwareProgressArgs.UpdateStatus.FailedInvoke, 0));
                        return;
                    }
                }
                else
                {
                    // Other endpoint types simply pause 4 s before the first write.
                    System.Threading.Thread.Sleep(4000);
                }

                packetSize = 512;
                // Progress is i * 100 / image.Length, so a 2048-byte image reports 0, 25, 50 and
                // 75 percent before finishing.
                for (int i = 0; i < image.Length; i += packetSize)
                {
                    OnUpdateFirmwareProgress(this, new UpdateFirmwareProgressArgs(UpdateFirmwareProgressArgs.UpdateStatus.InProgress, i * 100 / image.Length));
                    // using SendAndWait works to make sure the write succeed or has an error... however the problem is failed 1st write looks like success and potentially makes device have to reset... (which we want to avoid)
                    byte[] data = new byte[Math.Min((image.Length - i), packetSize) + 4];
                    // The chunk follows the 4-byte offset. A 1300-byte image gives chunks of 512,
                    // 512 and 276 bytes, or packets of 516, 516 and 280.
                    Array.Copy(image, i, data, 4, data.Length - 4);
                    // Offset in big-endian order; i = 1536 (0x600) is sent as 00 00 06 00.
                    data[0] = (byte)(i >> 24);
                    data[1] = (byte)((i & 0xFF0000) >> 16);
                    data[2] = (byte)((i & 0xFF00) >> 8);
                    data[3] = (byte)(i & 0xFF);
                    try
                    {
                        // Each chunk gets three attempts; a failure stops the update with
                        // FailedWrite and the percent reached at that offset.
                        SendAndWaitWithRetry(2, () =>
                        {
                            SendAndWait(SLDeviceCommand.WriteData, data, 1000);
                        });
                    }
                    catch (Exception e)
                    {
                        Log.GetLibLog().LogException(LogLevel.Error, "UpdateFirmware write failed.", e);
                        OnUpdateFirmwareProgress(this, new UpdateFirmwareProgressArgs(UpdateFirmwareProgressArgs.UpdateStatus.FailedWrite, i * 100 / image.Length));
                        return;
                    }
                    Log.GetLibLog().Trace("UpdateFirmware WriteData OK i=" + i);


                }

                try
                {
                    // Sent once without retries; a failure reports FailedComplete.
                    SendAndWait(SLDeviceCommand.DoneProgramming, new byte[] { }, 1000);
                }
                catch (Exception ex)
                {
                    Log.GetLibLog().LogException(LogLevel.Error, "UpdateFirmware DoneProgramming fail.", ex);
                    OnUpdateFirmwareProgress(this, new UpdateFirmwareProgressArgs(UpdateFirmwareProgressArgs.UpdateStatus.FailedComplete, 100));
                    return;
                }

                Log.GetLibLog().Trace("UpdateFirmware write Successful.");

                OnUpdateFirmwareProgress(this, new UpdateFirmwareProgressArgs(UpdateFirmwareProgressArgs.UpdateStatus.Successful, 100));
            });
        }
        /// <summary>
        /// Runs after the caller's handler and turns PipeAutoClearStall back on for any status
        /// other than InProgress, on success or failure.
        /// </summary>
        private void firmwareUpdateProgress(object sender, UpdateFirmwareProgressArgs args)
        {
            if (args.Status != UpdateFirmwareProgressArgs.UpdateStatus.InProgress)
            {
                if (this._endPoint.GetType() == typeof(PRIVIVAN.DNL2.Core.EndPoints.ACDMEndPoint))
                {
                    (this._endPoint as PRIVIVAN.DNL2.Core.EndPoints.ACDMEndPoint).PipeAutoClearStall = true;
                }
            }
        }


        /// <summary>
        /// Re-raises endpoint state changes with this device as sender.
        /// </summary>
        private void _endPoint_DeviceStateChanged(object sender, DeviceStateChangedArgs e)
        {
            if (DeviceStateChanged != null)
                DeviceStateChanged(this, e);
        }

        protected void OnUpdateFirmwareProgress(object sender, UpdateFirmwareProgressArgs e)
        {
            // Copying the delegate first means a handler removed after the null check is still
            // invoked, rather than a null being called.
            EventHandler<UpdateFirmwareProgressArgs> handler = UpdateFirmwareProgress;
            try
            {
                if (handler != null)
                    handler(sender, e);
            }
            // consider logging this...
            catch
            {
            }
        }

        /// <summary>
        /// Handler exceptions are swallowed, so the receive path still calls ReleaseBlockedSend
        /// afterwards.
        /// </summary>
        protected virtual void OnDataReceived(object sender, PacketReceivedEventArgs e)
        {
            EventHandler<PacketReceivedEventArgs> handler = DataReceived;
            try
            {
                if (handler != null)
                    handler(sender, e);
            }
            // consider logging this...
            catch (Exception)
            {

            }

        }

        public Type EndPointType
        {
            get { return typeof(TEndPoint); }
        }

        // Sends complete packet
        public event EventHandler<PacketSentEventArgs> DataSent;
        /// <summary>
        /// DataSent is raised only after the endpoint send returns without throwing.
        /// </summary>
        public void Send(IPacket data)
        {
            _endPoint.Send(data.Packet);
            if (DataSent != null)
                DataSent(this, new PacketSentEventArgs(data));
        }

        /// <summary>
        /// The packet from ToPacket is sent as is, then re-parsed from its first 4 header bytes
        /// into an IPacket for DataSent, so it must be at least 4 bytes long.
        /// </summary>
        public void Send(SLDeviceCommand command, byte flag, byte[] data)
        {
            // convert to packet before send to avoid encapsulationg engine  & defeat normal retries
            byte[] packet = SLDeviceData.ToPacket(command, flag, data);
            _endPoint.Send(packet);

            // event acutally headers and handles packet...
            byte[] headerBytes = new byte[4];
            byte[] body = new byte[packet.Length - 4];
            Array.Copy(packet, headerBytes, 4);
            Array.Copy(packet, 4, body, 0, packet.Length - 4);
            IPacket sentPacket = new SLDeviceData(new SLDeviceData.SLDeviceDataHeader(headerBytes), body);
            if (DataSent != null)
                DataSent(this, new PacketSentEventArgs(sentPacket));
        }

        public SLDeviceData SendAndWait(SLDeviceCommand command, byte[] data, int timeout)
        {
            // The reply is expected to carry the request command plus 64, for example 0x50 for
            // 0x10. The block is created before sending so an immediate reply still finds it.
            _syncBlock = new SyncronousSendBlock(timeout, (SLDeviceCommand)((byte)command + 64));

            try
            {
                Send(command, (byte)0, data);

                // A signal can also mean ReleaseBlockedSend saw a packet after the timeout had
                // elapsed, in which case its TimeoutException is thrown. Every failure is
                // rewrapped as "Error sending packet" with the original as inner exception.
                if (_syncBlock.Signal.WaitOne(timeout, false))
                {
                    if (_syncBlock.TimeoutException != null)
                        throw _syncBlock.TimeoutException;
                    SLDeviceData response = _syncBlock.Response;
                    _syncBlock = null;

                    return response;
                }
                throw new Exception("No response to packet: " + command.ToString() + " after " + timeout.ToString() + "ms");
            }
            catch (Exception ex)
            {
                throw new Exception("Error sending packet: " + command.ToString(), ex);
            }
            finally
            {
                // Clearing the block makes ReleaseBlockedSend ignore later replies.
                _syncBlock = null;
            }
        }

        public void Send(byte flag, byte[] data)
        {
            // BuildProtocolPacket returns a command byte followed by the payload; that first byte
            // becomes the packet command and the rest becomes its data.
            byte[] protocolPacket = BuildProtocolPacket(data);

            // strip cmd from packet and just build data portion for send... how about making thsi cleaner???
            byte[] dataTransfer = new byte[protocolPacket.Length - 1];
            Array.Copy(protocolPacket, 1, dataTransfer, 0, dataTransfer.Length);

            byte[] packet = SLDeviceData.ToPacket((SLDeviceCommand)protocolPacket[0], flag, dataTransfer);
            _endPoint.Send(packet);

            // event acutally headers and handles packet...
            byte[] headerBytes = new byte[4];
            byte[] body = new byte[packet.Length - 4];
            Array.Copy(packet, headerBytes, 4);
            Array.Copy(packet, 4, body, 0, packet.Length - 4);
            IPacket sentPacket = new SLDeviceData(new SLDeviceData.SLDeviceDataHeader(headerBytes), body);
            if (DataSent != null)
                DataSent(this, new PacketSentEventArgs(sentPacket));
        }

        public byte[] BuildProtocolPacket(byte[] data)
        {
            // CAN, Iso15765, J1939 and Iso14229 all use the same CAN framing. A missing engine or
            // any other type throws a bare Exception.
            if (this._activeEngine != null)
            {
                if (_activeEngine.EngineType == EngineType.CAN)
                    return BuildCANPacket(data);
                else if (_activeEngine.EngineType == EngineType.Iso15765)
                    return BuildCANPacket(data);
                else if (_activeEngine.EngineType == EngineType.J1939)
                    return BuildCANPacket(data);
                else if (_activeEngine.EngineType == EngineType.Iso14229)
                    return BuildCANPacket(data);
                else if (_activeEngine.EngineType == EngineType.KW2000)
                    return BuildKW2kPacket(data);
                else if (_activeEngine.EngineType == EngineType.MSE)
                {
                    if ((data.Length >= 1) && (data[0] == (byte)0x4A))// brivetia hsm need special case
                    {
                        return BuildMSEInfoPacket();
                    }
                    else
                    {
                        return BuildMSEPacket(data);
                    }
                }
                else
                    throw new Exception();
            }
            else
                throw new Exception();
        }

        /// <summary>
        /// Layout [KWPSend, length, data...]; 3 data bytes give 5. The length byte keeps only the
        /// low 8 bits of data.Length.
        /// </summary>
        private byte[] BuildKW2kPacket(byte[] data)
        {
            byte[] newData = new byte[data.Length + 2];
            newData[0] = (byte)SLDeviceCommand.KWPSend;
            newData[1] = (byte)(data.Length);
            data.CopyTo(newData, 2);
            return newData;
        }

        /// <summary>
        /// Command byte followed by the data unchanged.
        /// </summary>
        private byte[] BuildMSEPacket(byte[] data)
        {
            byte[] newData = new byte[data.Length + 1];
            newData[0] = (byte)SLDeviceCommand.MASend;
            data.CopyTo(newData, 1);
            return newData;
        }

        /// <summary>
        /// The caller's data is discarded; only the command byte is sent.
        /// </summary>
        private byte[] BuildMSEInfoPacket()
        {
            byte[] newData = new byte[1];
            newData[0] = (byte)SLDeviceCommand.MAInfo;
            return newData;
        }

        /// <summary>
        /// Data must not be empty. A first byte of 0 selects the short layout: bytes 1 and 2 are
        /// copied, two zero bytes are inserted and the length byte is fixed at 8, so 11 input bytes
        /// give 14. Otherwise bytes 1 to 4 are copied, and the length is data.Length - 5 capped at
        /// 8, while the whole tail is still copied; 13 input bytes give length 8 and 14 output
        /// bytes.
        /// </summary>
        public byte[] BuildCANPacket(byte[] data)
        {
            byte[] newData;
            if (data[0] == 0) // amulation if no flags specified, set to first byte of incomign packet
            {
                byte dataLength = 8;
                byte flags = 0x0;
                newData = new byte[data.Length - 3 + 6];
                newData[0] = (byte)SLDeviceCommand.CANTransmit;
                newData[1] = data[1];
                newData[2] = data[2];
                newData[3] = 0x0;
                newData[4] = 0x0;
                newData[5] = (byte)(dataLength | flags); // top 4 bits is the remaining at this point (2nd nibble fixed at 8)
                Array.Copy(data, 3, newData, 6, data.Length - 3);
            }
            else
            {
                byte flags = 0x0;
                int packetSize = (data.Length - 5);
                packetSize = packetSize > 8 ? 8 : packetSize;
                newData = new byte[data.Length + 1];

                newData[0] = (byte)SLDeviceCommand.CANTransmit;
                newData[1] = data[1];
                newData[2] = data[2];
                newData[3] = data[3];
                newData[4] = data[4];
                newData[5] = (byte)(packetSize | flags);
                Array.Copy(data, 5, newData, 6, data.Length - 5);
            }
            return newData;
        }

        private void DispatcherThread()
        {

        }

        /// <summary>
        /// Input shorter than 4 bytes makes the body allocation throw, which is logged with a hex
        /// dump, so no event fires. Subscribers see each packet before a waiting SendAndWait is
        /// released.
        /// </summary>
        private void _endPoint_DataReceived(object sender, EndPointDataAvailableEventArgs e)
        {
            try
            {
                var headerBytes = new byte[4];
                var body = new byte[e.Data.Length - 4];

                Array.Copy(e.Data, 0, headerBytes, 0, 4);
                if (e.Data.Length > 4)
                    Array.Copy(e.Data, 4, body, 0, body.Length);


                var packet = new SLDeviceData(new SLDeviceData.SLDeviceDataHeader(headerBytes), body);
                OnDataReceived(this, new PacketReceivedEventArgs(packet));
                ReleaseBlockedSend(packet);
            }
            catch (Exception ex)
            {
                Log.GetLibLog().LogException(LogLevel.Error, "_endPoint_DataReceived fail " + Utility.ToHexString(e.Data), ex);
                return;
            }
        }

        private void ReleaseBlockedSend(SLDeviceData packet)
        {
            // Read once into a local because SendAndWait may clear the field at the same moment.
            var syncBlock = _syncBlock;
            if (syncBlock != null)
            {
                bool match = true;
                // time out...
                if ((Environment.TickCount - syncBlock.StartTime) > syncBlock.Timeout && syncBlock.Response == null)
                    syncBlock.TimeoutException = new Exception("GENERIC TIMEOUT");
                else
                {
                    if (packet.Header.Command == syncBlock.Command)
                        syncBlock.Response = packet;
                    else
                        match = false;
                }

                if (match)
                    syncBlock.Signal.Set();
            }
        }

        /// <summary>
        /// RXM1 selects 1 and any other mask 0. The value follows in big-endian order, so
        /// 0x12345678 is sent as 12 34 56 78.
        /// </summary>
        public SLDeviceData SetHardwareMask(SLDeviceMask mask, UInt32 value, int timeout)
        {
            byte maskHardware = 0;
            if (mask == SLDeviceMask.RXM1)
                maskHardware = 1;
            return SendAndWait(SLDeviceCommand.SetMask, new byte[] { maskHardware, (byte)((value & 0xFF000000) >> 24), (byte)((value & 0xFF0000) >> 16), (byte)((value & 0xFF00) >> 8), (byte)(value & 0xFF) }, timeout);
        }

        /// <summary>
        /// RXF0 and RXF1 select 0; every other filter selects 1.
        /// </summary>
        public SLDeviceData SetHardwareFilter(SLDeviceFilter filter, UInt32 value, int timeout)
        {
            byte filterHardware = 1;
            if (filter == SLDeviceFilter.RXF0 || filter == SLDeviceFilter.RXF1)
                filterHardware = 0;
            return SendAndWait(SLDeviceCommand.SetFilter, new byte[] { filterHardware, (byte)((value & 0xFF000000) >> 24), (byte)((value & 0xFF0000) >> 16), (byte)((value & 0xFF00) >> 8), (byte)(value & 0xFF) }, timeout);
        }

        /// <summary>
        /// 11-byte payload: the flag, two zero bytes, then the current UTC time as big-endian
        /// milliseconds since the Unix epoch, rounded by Convert.ToUInt64.
        /// </summary>
        public SLDeviceData SetDataLoggingMode(bool enablelogging)
        {
            byte flag = (enablelogging == true) ? (byte)0x01 : (byte)0x00;
            double timeStamp = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            timeStamp *= 1000;
            UInt64 unixTimeStamp = Convert.ToUInt64(timeStamp);

            byte[] loggingMode = new byte[] { flag, 0, 0, (byte)((unixTimeStamp >> 56) & 0xFF), (byte)((unixTimeStamp >> 48) & 0xFF), (byte)((unixTimeStamp >> 40) & 0xFF), (byte)((unixTimeStamp >> 32) & 0xFF), (byte)((unixTimeStamp >> 24) & 0xFF), (byte)((unixTimeStamp >> 16) & 0xFF), (byte)((unixTimeStamp >> 8) & 0xFF), (byte)(unixTimeStamp & 0xFF) };

            return SendAndWait(SLDeviceCommand.SetLogMode, loggingMode, 500);
        }

        /// <summary>
        /// Only the low 16 bits of page are sent, big-endian; page 300 becomes 01 2C.
        /// </summary>
        public SLDeviceData ReadLoggedDataPage(int page)
        {
            byte[] pageToRead = new byte[] { (byte)((page >> 8) & 0xFF), (byte)(page & 0xFF) };
            return SendAndWait(SLDeviceCommand.ReadLogPages, pageToRead, 1000);
        }
    }
}

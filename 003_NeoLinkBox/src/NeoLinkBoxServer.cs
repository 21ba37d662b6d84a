/*
 * Runs a UDP server that receives NeoLink frames, turns them into commands for registered
 * lighting-control devices and sends replies back to the sender. Listen parses each datagram and
 * maps its address byte to a short address and destination mode. It then queues the frame on a
 * bounded receive collection. ReceiveFrames takes frames one at a time and dispatches them by mode
 * byte through a handler table. Most reply handlers overwrite bytes in the received frame's data
 * and queue that same frame on the send collection, which SendFrames transmits. Start launches the
 * three loops, and AddObserver must register devices after Start, because Start clears the device
 * table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Evvarix.Helpers;
using BelvaBex;
using System.Threading;

namespace NeoLinkBox
{
    public class NeoLinkBoxServer : IDisposable
    {
        private const int POS_STARTDATA = 0;
        /// <summary>
        /// Loop flag for Listen; set by Stop and again in Listen's finally block, so the loop ends
        /// whichever way it exits.
        /// </summary>
        private bool _done;
        private UdpClient _listener;
        private int _listenPort;
        private int _sendToPort;
        /// <summary>
        /// Set only inside Listen's loop after the socket is bound, so Start returns early and Stop
        /// does anything only once listening has begun.
        /// </summary>
        private bool _isRunning;
        private Logger _log;
        /// <summary>
        /// Unbound client used by SendFrames for outgoing datagrams, separate from the listening
        /// socket.
        /// </summary>
        private UdpClient _udpclient;
        /// <summary>
        /// Created in Start with capacity 10, so Listen's Add blocks while ten parsed frames wait
        /// for ReceiveFrames.
        /// </summary>
        private BlockingCollection<NeoLinkData2> _bcReceive;
        /// <summary>
        /// Reply queue, also capacity 10; handlers add to it from the ReceiveFrames thread and
        /// SendFrames drains it.
        /// </summary>
        private BlockingCollection<NeoLinkData2> _bcSend;
        /// <summary>
        /// Keyed by device type, so at most one device of each type can be registered.
        /// </summary>
        private IDictionary<DeviceType, ColorControlDevice> _clients;
        /// <summary>
        /// Maps a mode byte to its handler. The group modes share HandleGroups and the
        /// scene/sequence modes share HandleScenes, which check byMode again to choose the action.
        /// </summary>
        private IDictionary<int, NeoLinkHandlerDelegate> _ModeHandlers;
        public DaytimeCCT DTCycle;
        /// <summary>
        /// Time of the last commissioning status reply; HandleCommissioning answers status queries
        /// at most once every 2 seconds.
        /// </summary>
        private DateTime _lastUpdateFrame = DateTime.Now;
        public SequencePlayer Player;
        /// <summary>
        /// Counts startup frames so that only every third one is answered.
        /// </summary>
        private int _cntStartup;
        /// <summary>
        /// Last commissioning frame, kept so that a later PermitJoin event from the device can send
        /// a close reply to the same sender.
        /// </summary>
        private NeoLinkData2 ccframe;
        /// <summary>
        /// Device used for status, commissioning, naming and address lookup: null with no clients,
        /// otherwise the value of the entry the dictionary enumerates first.
        /// </summary>
        private ColorControlDevice _ccd
        {
            get
            {
                if (_clients.Count == 0)
                    return null;

                return _clients[_clients.First().Key];
            }
        }

        /// <summary>
        /// Receiving and replying use the same port number. The handler table is built here, while
        /// the queues are only created in Start.
        /// </summary>
        public NeoLinkBoxServer(int port)
        {
            _done = false;
            _listenPort = port;
            _sendToPort = port;
            _isRunning = false;
            _log = Evvarix.Helpers.Logger.GetInstance();
            _clients = new Dictionary<DeviceType, ColorControlDevice>(1);
            _udpclient = new UdpClient();

            _ModeHandlers = new Dictionary<int, NeoLinkHandlerDelegate>()
            {
                { (int)NeoLinkMode.NL_STARTUP, new NeoLinkHandlerDelegate(HandleStartup)  },
                { (int)NeoLinkMode.NL_NETWORK_STATUS, new NeoLinkHandlerDelegate(HandleNetworkStatus) },
                { (int)NeoLinkMode.NL_NETWORK, new NeoLinkHandlerDelegate(HandleNetwork) },
                { (int)NeoLinkMode.NL_IDENTIFY, new NeoLinkHandlerDelegate(HandleIdentify) },
                { (int)NeoLinkMode.NL_GROUPCONFIG, new NeoLinkHandlerDelegate(HandleGroups) },
                { (int)NeoLinkMode.NL_GROUP_REFRESH_ADDRESS, new NeoLinkHandlerDelegate(HandleGroups) },
                { (int)NeoLinkMode.NL_GROUP_REFRESH_NAME, new NeoLinkHandlerDelegate(HandleGroups) },
                { (int)NeoLinkMode.NL_BRIGHTNESS, new NeoLinkHandlerDelegate(HandleBrightness) },
                { (int)NeoLinkMode.NL_CCT, new NeoLinkHandlerDelegate(HandleCCT) },
                { (int)NeoLinkMode.NL_RGB, new NeoLinkHandlerDelegate(HandleRGB) },
                { (int)NeoLinkMode.NL_XY, new NeoLinkHandlerDelegate(HandleXY) },
                { (int)NeoLinkMode.NL_SCENES, new NeoLinkHandlerDelegate(HandleScenes) },
                { (int)NeoLinkMode.NL_SEQUENCES_CALL, new NeoLinkHandlerDelegate(HandleScenes) },
                { (int)NeoLinkMode.NL_SEQUENCES_SET, new NeoLinkHandlerDelegate(HandleScenes) }
            };
        }

        /// <summary>
        /// The queues are created before the tasks start so that every loop sees them. Exceptions
        /// are only logged, so a failed start leaves the server not running without telling the
        /// caller.
        /// </summary>
        public void Start()
        {
            try
            {
                if (_isRunning)
                    return;

                _log.Debug("NeoLinkBoxServer starting...");
                _done = false;
                _bcReceive = new BlockingCollection<NeoLinkData2>(new ConcurrentQueue<NeoLinkData2>(), 10);
                _bcSend = new BlockingCollection<NeoLinkData2>(new ConcurrentQueue<NeoLinkData2>(), 10);

                // Any devices added before Start are dropped here, so AddObserver has to follow
                // Start.
                _clients.Clear();

                Task.Run(() => { SendFrames(); });
                Task.Run(() => { ReceiveFrames(); });
                Task.Run(() => { Listen(); });

                _log.Info("NeoLinkBoxServer started");
            }
            catch(Exception ex)
            {
                _log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Async void, so errors never reach Start. Both catch blocks only log. Stop closes
        /// _listener, and the await then fails; control passes to the outer catch and then to
        /// finally, which ends the receive pipeline.
        /// </summary>
        private async void Listen()
        {
            try
            {
                using (_listener = new UdpClient(_listenPort))
                {
                    _log.Info("UDPServer started Port=" + _listenPort.ToString());
                    while (!_done)
                    {
                        // Set on every pass, after the socket is bound, so a Stop issued before
                        // this point does nothing.
                        _isRunning = true;
                        var received = await _listener.ReceiveAsync();
                        NeoLinkData neoLinkFrame = new NeoLinkData(received.Buffer);
                        // Datagrams that do not parse as valid NeoLink frames are ignored without
                        // logging.
                        if (neoLinkFrame.isOK)
                        {
                            try
                            {
                                _log.Debug(string.Format("Received data from {0}: mode={1}({2})", received.RemoteEndPoint.Address, Enum.GetName(typeof(NeoLinkMode), neoLinkFrame.byMode), neoLinkFrame.byMode));

                                ushort shortAddress = 0;
                                DestinationMode mode = default(DestinationMode);
                                // Frames whose address byte does not map to a destination (see
                                // GetShortAddress) are dropped here and never reach a handler.
                                if (GetShortAddress(neoLinkFrame.byAddress, ref shortAddress, ref mode))
                                {
                                    NeoLinkData2 frame = new NeoLinkData2(neoLinkFrame, received.RemoteEndPoint, shortAddress, mode);
                                    _bcReceive.Add(frame);
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.Error(ex.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                _log.Error(ex.Message);
            }
            finally
            {
                _log.Info("UDPServer stopped");
                _done = true;
                // Marking the receive queue complete lets ReceiveFrames finish the queued frames,
                // and its Take then throws to end the loop.
                _bcReceive.CompleteAdding();
                _isRunning = false;
            }
        }

        /// <summary>
        /// Stop marks the send queue complete first, which ends SendFrames. It then clears _done
        /// and closes the socket, which makes the pending ReceiveAsync in Listen fail and shuts
        /// down the receive side through Listen's finally block.
        /// </summary>
        public void Stop()
        {
            if (!_isRunning)
                return;

            _log.Debug("NeoLinkBoxServer stopping...");
            _bcSend.CompleteAdding();
            _done = true;
            _listener.Close();
            _log.Debug("NeoLinkBoxServer stopped!");
        }

        /// <summary>
        /// Runs on its own task. Take blocks until a frame arrives; once the queue is complete and
        /// empty, Take throws InvalidOperationException, which is caught below as normal shutdown.
        /// </summary>
        private void ReceiveFrames()
        {
            try
            {
                while (!_bcReceive.IsCompleted)
                {
                    NeoLinkData2 frame = _bcReceive.Take();
                    // The log line reads data[0] to data[5], so every queued frame needs at least
                    // six data bytes.
                    _log.Debug(string.Format("mode:{0}({1})\taddress:{2}\tdata:0x{3:X2} 0x{4:X2} 0x{5:X2} 0x{6:X2} 0x{7:X2} 0x{8:X2}", Enum.GetName(typeof(NeoLinkMode), frame.nl.byMode), frame.nl.byMode, frame.nl.byAddress, frame.nl.data[0], frame.nl.data[1], frame.nl.data[2], frame.nl.data[3], frame.nl.data[4], frame.nl.data[5]));

                    if (_ModeHandlers.ContainsKey(frame.nl.byMode))
                    {
                        try
                        {
                            // Any command other than brightness stops a running sequence first, so
                            // direct colour, group or scene commands take over from playback while
                            // dimming does not.
                            if (frame.nl.byMode != (int)NeoLinkMode.NL_BRIGHTNESS && Player != null && Player.Sequences.isSequenceRunning)
                                Player.StopAll();

                            _ModeHandlers[frame.nl.byMode](ref frame);
                        }
                        catch (Exception ex)
                        {
                            _log.Error(ex.Message);
                        }
                    }
                    else
                        _log.Error(string.Format("Unknown Mode:{0}", frame.nl.byMode));

                    // A 100 ms pause after each frame limits handling to about ten frames per
                    // second. Back-pressure then falls on the bounded receive queue.
                    Thread.Sleep(100);
                }
            }
            catch (System.InvalidOperationException) //CompleteAdding
            { 
                        
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Runs on its own task until Stop completes the send queue. The InvalidOperationException
        /// that Take throws at that point is the expected exit.
        /// </summary>
        private void SendFrames()
        {
            try
            {
                while (!_bcSend.IsCompleted)
                {
                    NeoLinkData2 frame = _bcSend.Take();


                    byte[] data = frame.nl.ToByteArray();

                    // Replies go to the sender's IP address but to the configured port, not to the
                    // port the request came from.
                    IPEndPoint ep = new IPEndPoint(frame.ep.Address, _sendToPort);
                    _udpclient.Send(data, data.Length, ep);
                    _log.Debug(string.Format("Sent data to {0}: mode:{1}({2})\taddress:{3}\tdata:0x{4:X2} 0x{5:X2} 0x{6:X2} 0x{7:X2} 0x{8:X2} 0x{9:X2}", frame.ep.Address, Enum.GetName(typeof(NeoLinkMode), frame.nl.byMode), frame.nl.byMode, frame.nl.byAddress, frame.nl.data[0], frame.nl.data[1], frame.nl.data[2], frame.nl.data[3], frame.nl.data[4], frame.nl.data[5]));
            
                    // Sends are paced 100 ms apart.
                    Thread.Sleep(100);
                }
            }
            catch (System.InvalidOperationException) //CompleteAdding
            {

            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }

        /// <summary>
        /// data[0] is the brightness and data[1..2] a 16-bit transition count in the host's byte
        /// order, multiplied by 100. For example 5 gives 500. Counts above 655 wrap in the ushort
        /// cast: 656 gives 65600, which is stored as 64. Every client implementing IColorControl
        /// gets the command, and no reply is sent.
        /// </summary>
        private void HandleBrightness(ref NeoLinkData2 frame)
        {
            byte brightness = frame.nl.data[0];
            ushort transitiontime = (ushort)(BitConverter.ToUInt16(frame.nl.data, 1) * 100);
            foreach (KeyValuePair<DeviceType, ColorControlDevice> client in _clients)
            {
                if (client.Value is IColorControl)
                    (client.Value as IColorControl).setBrightness(frame.shortAddress, brightness, transitiontime, frame.mode, 255);
            }
        }

        /// <summary>
        /// data[0..1] is passed unchanged as the setMired value, and data[2..3] is the transition
        /// count times 100. Only IColorControl clients get the command.
        /// </summary>
        private void HandleCCT(ref NeoLinkData2 frame)
        {
            ushort CCT = BitConverter.ToUInt16(frame.nl.data, 0);
            ushort transitiontime = (ushort)(BitConverter.ToUInt16(frame.nl.data, 2) * 100);
            foreach (KeyValuePair<DeviceType, ColorControlDevice> client in _clients)
            {
                if (client.Value is IColorControl)
                    (client.Value as IColorControl).setMired(frame.shortAddress, CCT, transitiontime, frame.mode, 255);
            }
        }

        /// <summary>
        /// data[0..2] are the three colour bytes in order, and data[3..4] is the transition count
        /// times 100.
        /// </summary>
        private void HandleRGB(ref NeoLinkData2 frame)
        {
            byte[] RGB = new byte[] { frame.nl.data[0], frame.nl.data[1], frame.nl.data[2] };
            ushort transitiontime = (ushort)(BitConverter.ToUInt16(frame.nl.data, 3) * 100);
            foreach (KeyValuePair<DeviceType, ColorControlDevice> client in _clients)
            {
                if (client.Value is IColorControl)
                    (client.Value as IColorControl).setRGB(frame.shortAddress, RGB, transitiontime, frame.mode, 255);
            }
        }

        /// <summary>
        /// Each 16-bit coordinate is scaled into 0..1 by dividing by 65535; for example 32768
        /// becomes about 0.500008. data[4..5] is the transition count times 100.
        /// </summary>
        private void HandleXY(ref NeoLinkData2 frame)
        {
            CIECoords xy = new CIECoords(BitConverter.ToUInt16(frame.nl.data, 0) / 65535.0, BitConverter.ToUInt16(frame.nl.data, 2) / 65535.0);
            ushort transitiontime = (ushort)(BitConverter.ToUInt16(frame.nl.data, 4) * 100);
            foreach (KeyValuePair<DeviceType, ColorControlDevice> client in _clients)
            {
                if (client.Value is IColorControl)
                    (client.Value as IColorControl).setXy(frame.shortAddress, xy, transitiontime, frame.mode, 255);
            }
        }

        /// <summary>
        /// data[0] is the identify duration passed to every IIdentify client. No reply is sent.
        /// </summary>
        private void HandleIdentify(ref NeoLinkData2 frame)
        {
            byte seconds = frame.nl.data[0];
            foreach (KeyValuePair<DeviceType, ColorControlDevice> client in _clients)
            {
                if (client.Value is IIdentify)
                    (client.Value as IIdentify).Identify(frame.shortAddress, seconds, frame.mode);
            }
        }

        /// <summary>
        /// Only every third startup frame gets an answer. The answer is the received frame with
        /// data[0..2] overwritten by fixed values and sent back with the same mode and address.
        /// </summary>
        private void HandleStartup(ref NeoLinkData2 frame)
        {
            _cntStartup++;
            if (_cntStartup % 3 == 0)
            {
                frame.nl.data[0] = 100;
                frame.nl.data[1] = 10;
                frame.nl.data[2] = 1;

                if(!_bcSend.IsCompleted)
                    _bcSend.Add(frame);
                _cntStartup = 0;
            }
        }

        /// <summary>
        /// Dispatches on the sub-mode in data[0]; unrecognised sub-modes get no reply and no log
        /// entry.
        /// </summary>
        private void HandleNetworkStatus(ref NeoLinkData2 frame)
        {
            byte neoLinkSubMode = frame.nl.data[0];
            switch (neoLinkSubMode)
            {
                case (int)NeoLinkSubMode_Status.neoStatus_StatusInfo:
                    HandleNetworkStatusInfo(ref frame);
                    break;
                case (int)NeoLinkSubMode_Status.neoStatus_DeviceInfo1:
                case (int)NeoLinkSubMode_Status.neoStatus_DeviceInfo2:
                case (int)NeoLinkSubMode_Status.neoStatus_DeviceInfo3:
                case (int)NeoLinkSubMode_Status.neoStatus_DeviceInfo4:
                    HandleNetworkStatusControlAddresses(ref frame);
                    break;
                case (int)NeoLinkSubMode_Status.neoStatus_Control1Name:
                    HandleNetworkStatusControlName(ref frame);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Reply layout: data[0] is 0 when connected and 1 otherwise, and data[1] is the total
        /// device count. For ZenriRa, data[3..7] are per-type counts. For LTLunatone, data[3]
        /// repeats the total and the other bytes are zero. Counts are truncated to a byte, so 300
        /// devices report as 44. The frame needs at least eight data bytes.
        /// </summary>
        private void HandleNetworkStatusInfo(ref NeoLinkData2 frame)
        {
            if(_ccd is ZenriRa)
            {
                ZenriRa ccd = (_ccd as ZenriRa);
                frame.nl.data[0] = (byte)(ccd.isConnected ? 0 : 1);
                frame.nl.data[1] = (byte)ccd.Devices.Count;
                frame.nl.data[2] = 0;
                frame.nl.data[3] = (byte)ccd.Devices.Where(t => t.Value.type == ZigbeeDevice.LTU_OCU_4IO).Count();
                frame.nl.data[4] = (byte)ccd.Devices.Where(t => t.Value.type == ZigbeeDevice.LTU_OCU_1HCT).Count();
                frame.nl.data[5] = (byte)ccd.Devices.Where(t => t.Value.type == ZigbeeDevice.LTU_OCU_1Ballast).Count();
                frame.nl.data[6] = (byte)ccd.Devices.Where(t => t.Value.type == ZigbeeDevice.LTU_LPSU).Count();
                frame.nl.data[7] = (byte)ccd.Devices.Where(t => t.Value.type == ZigbeeDevice.LTU_OCU_1HCTRGB).Count();
                if (!_bcSend.IsCompleted)
                    _bcSend.Add(frame);
            }
            if (_ccd is LTLunatone)
            {
                frame.nl.data[0] = (byte)((_ccd as LTLunatone).isConnected ? 0 : 1);
                frame.nl.data[1] = (byte)(_ccd as LTLunatone).Devices.Count;
                frame.nl.data[2] = 0;
                frame.nl.data[3] = (byte)(_ccd as LTLunatone).Devices.Count;
                frame.nl.data[4] = 0;
                frame.nl.data[5] = 0;
                frame.nl.data[6] = 0;
                frame.nl.data[7] = 0;
                if (!_bcSend.IsCompleted)
                    _bcSend.Add(frame);
            }
        }

        /// <summary>
        /// Echoes the request with data[1] cleared, which leaves data[0] holding the sub-mode.
        /// </summary>
        private void HandleNetworkStatusControlAddresses(ref NeoLinkData2 frame)
        {
            frame.nl.data[1] = 0;
            if (!_bcSend.IsCompleted)
                _bcSend.Add(frame);
        }

        /// <summary>
        /// data[2] holds the full name length, but only the first 22 ASCII bytes are copied into
        /// data[3..24]. For example, a 30-character name reports 30 and sends 22 bytes. Unknown
        /// addresses get no reply.
        /// </summary>
        private void HandleNetworkStatusControlName(ref NeoLinkData2 frame)
        {
            if (_ccd is ColorControlDeviceGroups && (_ccd as ColorControlDeviceGroups).Devices.ContainsKey(frame.shortAddress))
            {
                ColorControlDeviceGroups ccd = (_ccd as ColorControlDeviceGroups);
                frame.nl.data[2] = (byte)ccd.Devices[frame.shortAddress].Name.Length;
                byte[] name = System.Text.Encoding.ASCII.GetBytes(ccd.Devices[frame.shortAddress].Name);
                for (int i = 0; i < name.Length && i < 22; i++)
                    frame.nl.data[2 + i + 1] = name[i];
                if (!_bcSend.IsCompleted)
                    _bcSend.Add(frame);
            }
        }

        /// <summary>
        /// The sub-mode is in data[0]. Ping is accepted without a reply, and unknown values are
        /// only logged.
        /// </summary>
        private void HandleNetwork(ref NeoLinkData2 frame)
        {
            byte neoLinkSubMode = frame.nl.data[0];
            switch (neoLinkSubMode)
            {
                case (int)NeoLinkSubMode_NETWORK.NL_NETWORK_RESETNEW:
                    HandleReset(ref frame);
                    break;
                case (int)NeoLinkSubMode_NETWORK.NL_NETWORK_CLASSICAL:
                    HandleCommissioning(ref frame);
                    break;
                case (int)NeoLinkSubMode_NETWORK.NL_NETWORK_RELEASELAMP:
                    HandleRelease(ref frame);
                    break;
                case (int)NeoLinkSubMode_NETWORK.NL_NETWORK_PING:
                    break;
                default:
                    _log.Error(string.Format("Unknown NeoLinkSubMode_NETWORK action:{0}", neoLinkSubMode));
                    break;
            }
        }

        /// <summary>
        /// Only runs when the first device supports both network setup and groups; otherwise there
        /// is no reply. The reply has data[0]=3, with data[1] set to 0 if the device list is empty
        /// after release and 1 if any device remains.
        /// </summary>
        private void HandleReset(ref NeoLinkData2 frame)
        {
            if((_ccd is INetworkSetup) && (_ccd is IGroup))
            {
                INetworkSetup ccd = (_ccd as INetworkSetup);
                ccd.ReleaseAllDevices();
                IGroup ccd2 = (_ccd as IGroup);
                frame.nl.data[0] = 3;
                if (ccd2.Devices.Count == 0)
                    frame.nl.data[1] = 0;
                else
                    frame.nl.data[1] = 1;
                if (!_bcSend.IsCompleted)
                    _bcSend.Add(frame);
            }
        }

        /// <summary>
        /// The target address comes from data[5..6], not from the frame's address byte. The reply's
        /// data[1] is 1 when the device is still listed after the release attempt and 0 when it is
        /// gone or was never present.
        /// </summary>
        private void HandleRelease(ref NeoLinkData2 frame)
        {
            ushort shortAddress = BitConverter.ToUInt16(frame.nl.data, 5);
            if (_ccd is INetworkSetup && (_ccd is IGroup))
            {
                DeviceData device;

                bool removed = (_ccd as IGroup).Devices.TryGetValue(shortAddress, out device);

                if (removed)
                {
                    (_ccd as INetworkSetup).ReleaseDevice(shortAddress);
                }

                removed = (_ccd as IGroup).Devices.TryGetValue(shortAddress, out device);

                frame.nl.data[0] = 3;
                frame.nl.data[1] = (byte)(removed ? 1 : 0);
                if (!_bcSend.IsCompleted)
                    _bcSend.Add(frame);
            }
        }

        /// <summary>
        /// The sub-action is in data[1]. The frame is stored in ccframe before dispatch, so a later
        /// PermitJoin event replies to this request.
        /// </summary>
        private void HandleCommissioning(ref NeoLinkData2 frame)
        {
            byte action2 = frame.nl.data[1];
            ccframe = frame;
            switch (action2)
            {
                case 0: //open
                    OpenNetwork();
                    SendCCFrame(ref ccframe, action2); 
                    break;
                case 1: // query status
                    // Status queries arriving within 2 seconds of the last answered one are
                    // silently skipped.
                    if (DateTime.Now.Subtract(_lastUpdateFrame).TotalSeconds >= 2)
                    {
                        SendCCFrame(ref ccframe, action2); 
                        _lastUpdateFrame = DateTime.Now;
                    }
                    break;
                case 2: //close
                    CloseNetwork();
                    SendCCFrame(ref ccframe, action2);
                    break;
                case 3: // query control name
                    HandleQueryControlName(ref frame);
                    break;
                case 4: // set control name
                    HandleSetControlName(ref frame);
                    break;
                default:
                    _log.Error(string.Format("Unknown NeoLinkSubMode_Commissioning action2:{0}", action2));
                    break;
            }
        }

        /// <summary>
        /// Join permission is only requested when the device does not already report it. Failures
        /// are logged and the reply is still sent.
        /// </summary>
        private void OpenNetwork()
        {
            try
            {
                if (_ccd is ColorControlDeviceGroups)
                {
                    if (!(_ccd as ColorControlDeviceGroups).AssociationPermit)
                    {
                        (_ccd as ColorControlDeviceGroups).PermitJoin(true);
                    }
                }
            }
            catch (Exception ex)
            {                
                _log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Join permission is revoked without checking the current state.
        /// </summary>
        private void CloseNetwork()
        {
            try
            {
                if (_ccd is ColorControlDeviceGroups)
                {
                    (_ccd as ColorControlDeviceGroups).PermitJoin(false);
                }
            }
            catch (Exception ex)
            {                
                _log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Commissioning reply: data[0]=2 and data[1]=2 after a close, 1 otherwise. data[2] is the
        /// number of LTU_OCU_4IO devices, truncated to a byte, and data[3]=0. Nothing is queued
        /// when there is no device. Exceptions are logged and the frame is dropped.
        /// </summary>
        private void SendCCFrame(ref NeoLinkData2 frame, byte action2)
        {
            try
            {
                if (_ccd != null)
                {
                    frame.nl.data[0] = 2;
                    if (action2 == 2)
                        frame.nl.data[1] = 2;
                    else
                        frame.nl.data[1] = 1;
                    frame.nl.data[2] = (byte)(_ccd as ColorControlDeviceGroups).Devices.Where(t => t.Value.type == ZigbeeDevice.LTU_OCU_4IO).Count();
                    frame.nl.data[3] = 0;
                    if (!_bcSend.IsCompleted)
                        _bcSend.Add(frame);
                }
            }
            catch (Exception ex)
            {                
                _log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Subscribed to the first device's OnPermitJoin in AddObserver, so it can run on the
        /// device's thread. When joining turns off, a close reply goes out using the last
        /// commissioning frame.
        /// </summary>
        private void PermitJoin(bool AssociationPermit)
        {
            if(!AssociationPermit)
            {
                SendCCFrame(ref ccframe, 2);
            }
        }

        /// <summary>
        /// Same reply layout as HandleNetworkStatusControlName: data[2] is the full name length,
        /// followed by at most 22 name bytes.
        /// </summary>
        private void HandleQueryControlName(ref NeoLinkData2 frame)
        {
            if (_ccd is ColorControlDeviceGroups && (_ccd as ColorControlDeviceGroups).Devices.ContainsKey(frame.shortAddress))
            {
                ColorControlDeviceGroups ccd = (_ccd as ColorControlDeviceGroups);
                frame.nl.data[2] = (byte)ccd.Devices[frame.shortAddress].Name.Length;
                byte[] name = System.Text.Encoding.ASCII.GetBytes(ccd.Devices[frame.shortAddress].Name);
                for (int i = 0; i < name.Length && i < 22; i++) 
                    frame.nl.data[2 + i + 1] = name[i];

                if (!_bcSend.IsCompleted)
                    _bcSend.Add(frame);
            }
        }

        /// <summary>
        /// The name is read as data[2] ASCII bytes starting at data[3]. The reply is always queued,
        /// with data[2]=0 on success and 1 when the address is not a known device.
        /// </summary>
        private void HandleSetControlName(ref NeoLinkData2 frame)
        {
            string name;
            bool success = false;

            if (_ccd is ColorControlDeviceGroups && (_ccd as ColorControlDeviceGroups).Devices.ContainsKey(frame.shortAddress))
            {
                byte length = frame.nl.data[2];
                name = System.Text.Encoding.ASCII.GetString(frame.nl.data, 3, length);
                (_ccd as ColorControlDeviceGroups).Devices[frame.shortAddress].Name = name;
                success = true;
            }
            frame.nl.data[2] = (byte)(success ? 0 : 1);
            if (!_bcSend.IsCompleted)
                _bcSend.Add(frame);
        }

        /// <summary>
        /// The loop stops after the first enumerated client whatever its type, so only that client
        /// is considered. If it does not implement IGroup, the frame has no effect.
        /// </summary>
        private void HandleGroups(ref NeoLinkData2 frame)
        {
            foreach (KeyValuePair<DeviceType, ColorControlDevice> client in _clients)
            {
                if ((client.Value is IGroup))
                {
                    if (frame.nl.byMode == (int)NeoLinkMode.NL_GROUPCONFIG)
                    {
                        HandleGroupConfig(ref frame, client.Value as IGroup);
                    }
                    else if (frame.nl.byMode == (int)NeoLinkMode.NL_GROUP_REFRESH_ADDRESS)
                    {
                        HandleGroupRefresh(ref frame, client.Value as IGroup);
                    }
                    else if (frame.nl.byMode == (int)NeoLinkMode.NL_GROUP_REFRESH_NAME)
                    {
                        HandleGroupNameRefresh(ref frame, client.Value as IGroup);
                    }
                }
                break;
            }
        }
        /// <summary>
        /// data[0] is the group number and data[1] the action; the reply's data[2] is 0 on success
        /// and 1 otherwise. Adding to a group that is not yet known creates it locally but still
        /// reports failure. Unknown actions report failure.
        /// </summary>
        private void HandleGroupConfig(ref NeoLinkData2 frame, IGroup ccd)
        {
            bool success = false;

            byte groupnr = frame.nl.data[0];
            byte action = frame.nl.data[1];
            switch (action)
            {
                case (int)neoGroupsActionMode.neoGroupsAdd:
                    byte length = frame.nl.data[2];
                    string name = System.Text.Encoding.ASCII.GetString(frame.nl.data, 3, length);
                    ccd.AddToGroup(frame.shortAddress, groupnr, name);
                    if (ccd.Groups.ContainsKey(groupnr))
                    {
                        ccd.Groups[groupnr].Name = name;                        
                        success = ccd.Groups[groupnr].Devices.Contains(frame.shortAddress);
                    }
                    else
                        ccd.Groups.Add(groupnr, new Group(groupnr, name));
                    break;
                case (int)neoGroupsActionMode.neoGroupsRemove:
                    ccd.RemoveFromGroup(frame.shortAddress, groupnr);
                    if (ccd.Groups.ContainsKey(groupnr))
                    {
                        success = !ccd.Groups[groupnr].Devices.Contains(frame.shortAddress);
                    }
                    break;
                case (int)neoGroupsActionMode.neoGroupsRemoveAll:
                    ccd.RemoveFromAllGroups(frame.shortAddress);
                    // The code sleeps 500 ms before the result is read back, and this blocks the
                    // ReceiveFrames loop. Success is judged only from the first group in the
                    // table, and with no groups it is reported as failure.
                    Thread.Sleep(500);

                    if (ccd.Groups.Count > 0)
                    {
                        success = !ccd.Groups.First().Value.Devices.Contains(frame.shortAddress);
                    }
                    break;
            }
            frame.nl.data[2] = (byte)(success ? 0 : 1);
            if (!_bcSend.IsCompleted)
                _bcSend.Add(frame);
        }

        /// <summary>
        /// Reply: data[0] is the device's group count and data[1..] are the group numbers truncated
        /// to bytes. Unknown addresses get no reply.
        /// </summary>
        private void HandleGroupRefresh(ref NeoLinkData2 frame, IGroup ccd)
        {
            if (ccd.Devices.ContainsKey(frame.shortAddress))
            {
                frame.nl.data[0] = (byte)ccd.Devices[frame.shortAddress].Groups.Count;
                for (int i = 0; i < ccd.Devices[frame.shortAddress].Groups.Count; i++)
                    frame.nl.data[i + 1] = (byte)ccd.Devices[frame.shortAddress].Groups[i];
                if (!_bcSend.IsCompleted)
                    _bcSend.Add(frame);
            }
        }

        /// <summary>
        /// Asks the device to view the group, waits 500 ms, then replies with data[1]=0, the short
        /// name's length in data[2] and at most 22 name bytes. Nothing is sent when the device or
        /// group is unknown.
        /// </summary>
        private void HandleGroupNameRefresh(ref NeoLinkData2 frame, IGroup ccd)
        {
            //ViewGroup
            byte groupnr = frame.nl.data[0];
            ccd.ViewGroup(frame.shortAddress, groupnr);
            Thread.Sleep(500);
            if (ccd.Devices.ContainsKey(frame.shortAddress) && ccd.Groups.ContainsKey(groupnr))
            {
                frame.nl.data[1] = 0;
                frame.nl.data[2] = (byte)ccd.Groups[groupnr].ShortName.Length;
                byte[] name = System.Text.Encoding.ASCII.GetBytes(ccd.Groups[groupnr].ShortName);
                for (int i = 0; i < name.Length && i < 22; i++)
                    frame.nl.data[2 + i + 1] = name[i];

                if (!_bcSend.IsCompleted)
                    _bcSend.Add(frame);
            }
        }

        /// <summary>
        /// Unlike HandleGroups, this loops over every client, so each IScene client receives the
        /// command.
        /// </summary>
        private void HandleScenes(ref NeoLinkData2 frame)
        {
            foreach (KeyValuePair<DeviceType, ColorControlDevice> client in _clients)
            {
                if ((client.Value is IScene))
                {
                    if (frame.nl.byMode == (int)NeoLinkMode.NL_SCENES)
                    {
                        HandleScenesConfig(ref frame, client.Value as IScene);
                    } else if (frame.nl.byMode == (int)NeoLinkMode.NL_SEQUENCES_CALL)
                    {
                        HandleCallSequence(ref frame, client.Value as IScene);
                    }
                }
            }
        }
        /// <summary>
        /// data[0] is the scene id and data[1] the action. Every call uses group mode and 0 as the
        /// second argument, whatever frame.mode says. No reply is sent.
        /// </summary>
        private void HandleScenesConfig(ref NeoLinkData2 frame, IScene ccd)
        {
            byte sceneid = frame.nl.data[0];
            byte action = frame.nl.data[1];
            switch (action)
            {
                case (int)NeoLinkSubMode_SCENES.NL_SCENES_ADD:
                    ccd.StoreScene(frame.shortAddress, 0, sceneid, DestinationMode.GROUP);
                    break;
                case (int)NeoLinkSubMode_SCENES.NL_SCENES_DELETE:
                    ccd.RemoveScene(frame.shortAddress, 0, sceneid, DestinationMode.GROUP);
                    break;
                case (int)NeoLinkSubMode_SCENES.NL_SCENES_DELETE_ALL:
                    ccd.RemoveAllScenes(frame.shortAddress, 0, DestinationMode.GROUP);
                    break;
                case (int)NeoLinkSubMode_SCENES.NL_SCENES_CALL:
                    ccd.RecallScene(frame.shortAddress, 0, sceneid, DestinationMode.GROUP);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// data[0] selects the sequence and data[1] the command. The two daytime-CCT sequence
        /// numbers go to DTCycle, and every other id goes to the sequence player.
        /// </summary>
        private void HandleCallSequence(ref NeoLinkData2 frame, IScene ccd)
        {
            byte id = frame.nl.data[0];
            byte cmd = frame.nl.data[1];

            switch (id)
            {
                default:
                    StartSequence(id, cmd);
                    break;
                case (int)DaytimeCCT.ModusType.CT_transl_Seqno:
                case (int)DaytimeCCT.ModusType.CT_transg_Seqno:
                    StartDTCycle(id, cmd);
                    break;
            }
          
        }

        /// <summary>
        /// A command of 24 or more calls Enable() without arguments. A lower command switches to
        /// the EVVARIX algorithm and enables the cycle, but only if it is not already enabled.
        /// Nothing happens when DTCycle is null.
        /// </summary>
        private void StartDTCycle(int id, byte cmd)
        {
            if (DTCycle != null)
            {
                if(cmd >= 24)
                {
                    DTCycle.Enable();
                }
                else if(!DTCycle.IsEnabled)
                {
                    DTCycle.algorithm = DTAlgorithm.EVVARIX;
                    DTCycle.Enable(true);
                }
            }
        }

        /// <summary>
        /// A command of 24 or more stops all sequences; a lower one starts sequence id immediately.
        /// Nothing happens when Player is null.
        /// </summary>
        private void StartSequence(int id, byte cmd)
        {
            if (Player != null)
            {
                if(cmd >= 24)
                {
                    Player.StopAll();
                }
                else
                    Player.Start((uint)id, DateTime.Now, false, false);
            }
        }

        /// <summary>
        /// Address byte mapping: 0 is broadcast to the device's broadcast address. 1 to 200 finds
        /// the device whose Nr equals the byte and uses its short address, returning false when
        /// none matches. 201 to 216 become groups 1 to 16, so 205 gives group 5. 217 to 255 return
        /// false and the frame is dropped.
        /// </summary>
        private bool GetShortAddress(byte number, ref ushort shortAddress, ref DestinationMode mode)
        {           
            bool success = false;
            if (number == 0)
            {
                mode = DestinationMode.BROADCAST;
                shortAddress = (ushort)_ccd.Broadcast_Address;
                success = true;
            }

            if (number >= 1 && number <= 200 ) //Zone 1
            {
                mode = DestinationMode.ADDRESS;
                var dev = (_ccd as IGroup).Devices.Where(t => t.Value.Nr == number);
                if (dev == null || !dev.Any()) return false;
                else
                {
                    shortAddress = dev.First().Key;
                    success = true;
                }
            }
            else if (number >= 201 && number <= 216)
            {
                mode = DestinationMode.GROUP;
                shortAddress = (ushort)(number - 200);
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Returns true when the device is added and false when a device of the same type is
        /// already registered. Only a first device that is a ColorControlDeviceGroups gets its
        /// OnPermitJoin event wired to PermitJoin.
        /// </summary>
        public bool AddObserver(ColorControlDevice ccd)
        {
            ColorControlDevice c;
            bool found = _clients.TryGetValue(ccd.DeviceInfo.deviceType, out c);
            if (!found)
            {
                _clients.Add(ccd.DeviceInfo.deviceType, ccd);

                if (_clients.Count == 1 && ccd is ColorControlDeviceGroups)
                {
                    (_ccd as ColorControlDeviceGroups).OnPermitJoin += new OnPermitJoinDelegate(PermitJoin);
                }
            }
            return !found;
        }

        /// <summary>
        /// Removal is by device type, so it removes whichever device holds that type. Returns
        /// whether an entry existed.
        /// </summary>
        public bool RemoveObserver(ColorControlDevice ccd)
        {
            ColorControlDevice c;
            bool found = _clients.TryGetValue(ccd.DeviceInfo.deviceType, out c);
            if (found)            
                _clients.Remove(ccd.DeviceInfo.deviceType);
            return found;
        }

        #region IDisposable Support
        /// <summary>
        /// Ensures Stop runs only on the first Dispose call.
        /// </summary>
        private bool disposedValue = false;

        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Stop();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}

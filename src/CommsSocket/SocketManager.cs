using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CalroVex.EventObserver;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryDeviceSupport;

namespace CalroVex.CommsSocket
{
    /// <summary>
    /// The TCP layer under the sequence manager: each packet travels behind its length, a 4-byte
    /// little-endian uint, and each one received is handed on to the listeners.
    /// </summary>
    public class SocketManager : IEventPublisher
    {
        #region RxPacketEventHandler Declaration
        private delegate void RxPacketEventHandler(IEventPublisher publisher, PublisherEventArgs args);
        #endregion

        #region Member Declarations
        /// <summary>
        /// TCP port that the instrument listens on
        /// </summary>
        public const int InstrumentPort = 5025;

        private const int PacketLengthSize = 4;
        private readonly object _sendLock = new object();
        private volatile TcpClient _tcpClient;
        private IMercuryInstrumentLogDelegate _applicationLog;
        #endregion

        #region Register Fields/Events.
        private event RxPacketEventHandler RxPacketEvent;
        #endregion

        #region Call Back Delegate Property
        /// <summary>
        /// Instrument Property to receive Application Logging Call Back,
        /// discards output until it is set
        /// </summary>
        public IMercuryInstrumentLogDelegate ApplicationLog
        {
            get
            {
                if (_applicationLog == null)
                {
                    _applicationLog = new NullApplicationLogger();
                }

                return _applicationLog;
            }
            set
            {
                _applicationLog = value;
            }
        }
        #endregion

        #region Connect/Disconnect
        /// <summary>
        /// Connect to instrument at instHostAddress and start reading its packets
        /// </summary>
        /// <param name="instHostAddress">IP Address of TCP/IP Server</param>
        public void ConnectToInstrument(IPAddress instHostAddress)
        {
            var tcpClient = new TcpClient(instHostAddress.AddressFamily);
            tcpClient.Connect(instHostAddress, InstrumentPort);
            _tcpClient = tcpClient;
            new Thread(() => ReadPackets(tcpClient)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Disconnect from Instrument; the reader then ends without reporting a fault
        /// </summary>
        public void DisconnectFromInstrument()
        {
            var tcpClient = _tcpClient;
            _tcpClient = null;
            tcpClient?.Close();
        }
        #endregion

        #region Send Methods
        /// <summary>
        /// Send the packet behind its length
        /// </summary>
        /// <param name="packet">Raw packet</param>
        public void SendBytePacket(List<byte> packet)
        {
            var rawPacket = new List<byte>(BitConverter.GetBytes((uint)packet.Count));
            rawPacket.AddRange(packet);
            lock (_sendLock)
            {
                _tcpClient.GetStream().Write(rawPacket.ToArray());
            }
        }
        #endregion

        #region IPublisher Methods
        public void RegisterListener(IEventListener listener)
        {
            RxPacketEvent += listener.OnNotification;
        }

        public void NotifyListeners(PublisherEventArgs args)
        {
            RxPacketEvent?.Invoke(this, args);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Read each packet until the connection ends; a connection that ends without
        /// DisconnectFromInstrument is reported once, to the listeners and the log
        /// </summary>
        /// <param name="tcpClient">The connection this reader belongs to</param>
        private void ReadPackets(TcpClient tcpClient)
        {
            try
            {
                var stream = tcpClient.GetStream();
                var lengthBytes = new byte[PacketLengthSize];
                while (true)
                {
                    stream.ReadExactly(lengthBytes);
                    var packet = new byte[BitConverter.ToUInt32(lengthBytes, 0)];
                    stream.ReadExactly(packet);
                    NotifyListeners(new PublisherEventArgs() { StackPacket = new List<byte>(packet) });
                }
            }
            catch (Exception exp)
            {
                if (tcpClient == _tcpClient)
                {
                    ApplicationLog.Debug("SocketManager:CONNECTION LOST", true, exp);
                    NotifyListeners(new PublisherEventArgs()
                    {
                        StackPacket = new List<byte>(),
                        RxPacketErrorLayer = RxPacketErrorLayers.SocketLayer,
                        RxException = exp
                    });
                }
            }
            finally
            {
                tcpClient.Close();
            }
        }
        #endregion
    }
}

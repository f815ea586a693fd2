using System;
using System.Collections.Generic;
using System.Net;
using CalroVex.Common;
using CalroVex.EventObserver;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryDeviceSupport;
using CalroVex.WireMessage;
using IObserverPublisher = CalroVex.EventObserver.IEventPublisher;
using IObserverListener = CalroVex.EventObserver.IEventListener;

namespace CalroVex.CommsSequence
{
    public class SequenceManager : ISequenceManager, IObserverPublisher, IObserverListener
    {

        #region RxContextEventHandler Declaration
        private delegate void RxContextEventHandler(IObserverPublisher publisher, PublisherEventArgs args);
        #endregion

        #region Member Declarations
        private uint _sequenceNumber;
        private readonly CommsSocket.SocketManager _socketManager;
        private readonly Dictionary<uint, WaitCommand> _waitingCommands;
        private readonly object _waitingCommandsLock;
        private IMercuryInstrumentLogDelegate _applicationLog;
        #endregion

        #region Register Fields/Events.
        private event RxContextEventHandler RxContextEvent;
        #endregion

        #region Constructor
        /// <summary>
        /// Create a Sequence Manager
        /// </summary>
        public SequenceManager()
        {
            _sequenceNumber = 0x0000;
            _waitingCommands = new Dictionary<uint, WaitCommand>();
            _waitingCommandsLock = new object();
            _socketManager = new CommsSocket.SocketManager();
            _socketManager.RegisterListener(this);
        }
        #endregion

        #region Call Back Delegate Property
        /// <summary>
        /// Instrument Property to receive Application Logging Call Back,
        /// Initially Null, must be set to work properly
        /// </summary>
        public IMercuryInstrumentLogDelegate ApplicationLog
        {
            // Falls back to a logger that discards output, so logging calls never need a null
            // check even before a logger is assigned.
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
                // Only an explicit set passes the logger to the socket manager; the lazily created
                // fallback is never passed on.
                _socketManager.ApplicationLog = _applicationLog;
            }
        }
        #endregion

        public void RemoveWaitingCommand()
        {
            lock (_waitingCommandsLock)
            {
                // Only the most recently sent command can be removed: the counter is stepped back
                // so the next send reuses that number, which assumes no other send happened in
                // between.
                _sequenceNumber--;
                _waitingCommands.Remove(_sequenceNumber);
            }
        }

        #region Connect/Disconnect
        /// <summary>
        /// Connect to instrument at instHostAddress
        /// </summary>
        /// <param name="instHostAddress">IP Addres of TCP/IP Server</param>
        public void ConnectToInstrument(IPAddress instHostAddress)
        {
            lock (_waitingCommandsLock)
            {
                // Stale waiting commands are dropped on each new connection, so responses from a
                // previous session are logged as unrecognised instead of reaching old callbacks.
                _waitingCommands.Clear();
            }

            _socketManager.ConnectToInstrument(instHostAddress);
        }

        /// <summary>
        /// Disconnect from Instrument
        /// </summary>
        public void DisconnectFromInstrument()
        {
            _socketManager.DisconnectFromInstrument();
        }
        #endregion

        #region Send Methods
        /// <summary>
        /// Take command, convert to raw byte list
        /// add to waiting command queue, send to socketmgr
        /// </summary>
        /// <param name="cmd"> Wire Command</param>
        /// <param name="appContextId">Used for UI context switching</param>
        /// <param name="appRspMsgCallBack">Call back to model to forward the received rsp message</param>
        public void SendWireCommand(WireCommand cmd, uint appContextId, Action<uint, uint, uint, List<byte>> appRspMsgCallBack)
        {
            BuildWaitCommand(appContextId, appRspMsgCallBack, out var waitingCommand);

            var payloadPacket = cmd.ByteList;
            lock (_waitingCommandsLock)
            {
                // The entry is keyed by the current number before it is incremented, so the
                // response carrying this number finds it; Add throws if the key is already
                // waiting, for example after the counter wraps past uint.MaxValue.
                _waitingCommands.Add(_sequenceNumber, waitingCommand);
                // The sequence number is inserted into the command's own byte list after the 4-byte
                // type tag, so cmd.ByteList itself grows by 4 bytes and should not be sent again.
                BuildSequencePacket(payloadPacket);
                _sequenceNumber++;
            }

            _socketManager.SendBytePacket(payloadPacket);
        }

        /// <summary>
        /// Convert wire login to raw packet and 
        /// send to socketmgr
        /// </summary>
        /// <param name="msg"> Wire Login Command</param>
        public void SendWireLogin(WireLogin msg)
        {
            var rawPacket = msg.ByteList;
            _socketManager.SendBytePacket(rawPacket);
        }
        #endregion

        #region IPublisher Methods
        public void RegisterListener(IObserverListener listener)
        {
            RxContextEvent += listener.OnNotification;
        }

        public void NotifyListeners(PublisherEventArgs args)
        {
            // Copying the event to a local before the call would avoid a race with unsubscription;
            // here it is read twice.
            if (RxContextEvent != null)
            {
                RxContextEvent(this, args);
            }
        }

        #endregion

        #region IListener Method
        public void OnNotification(IObserverPublisher publisher, PublisherEventArgs args)
        {
            if (args.RxPacketErrorLayer == RxPacketErrorLayers.NoError)
            {
                var packet = args.StackPacket;
                if (packet.Count == 0)
                {
                    return;
                }

                try
                {
                    // The first four bytes are read as a little-endian Int32 on typical hardware,
                    // so the case values below are the four ASCII tag characters packed low byte
                    // first; any other tag falls through with the message type left unset.
                    int rxContextCode = BitConverter.ToInt32(packet.GetRange(SequenceConstants.ContextStartOffset, SequenceConstants.ContextTypeLength).ToArray(), 0);
                    switch (rxContextCode)
                    {
                        // "ACK "
                        case 541803329:
                            {
                                ProcessRxAck(args);
                                break;
                            }

                        // "NAK "
                        case 541802830:
                            {
                                ProcessRxNak(args);
                                break;
                            }

                        // "ACPT"
                        case 1414546241:
                            {
                                ProcessRxAccept(args);
                                break;
                            }

                        // "STAT"
                        case 1413567571:
                            {
                                ProcessRxStatus(args);
                                break;
                            }

                        // "RSP "
                        case 542135122:
                            {
                                ProcessRxResponse(args);
                                break;
                            }
                    }
                }
                catch (Exception exp)
                {
                    // A decode failure is recorded on the args rather than thrown, so listeners
                    // are still notified and can see the decode layer flag alongside the
                    // exception.
                    args.RxException = exp;
                    args.RxPacketErrorLayer |= RxPacketErrorLayers.PacketDecodeLayer;
                }
            }

            // Listeners are notified for every packet, including errored, empty and unrecognised
            // ones, so they must check the error layer and message type themselves.
            NotifyListeners(args);
        }
        #endregion

        #region Private Methods

        #region Tx Methods
        /// <summary>
        /// Build the internal waiting command object
        /// </summary>
        /// <param name="appContextId">App context indentifier</param>
        /// <param name="appRspMsgCallBack">Application respose message call back</param>
        /// <param name="waitingCommand">result</param>
        private void BuildWaitCommand(uint appContextId,
                                   Action<uint, uint, uint, List<byte>> appRspMsgCallBack,
                                   out WaitCommand waitingCommand)
        {
            waitingCommand = new WaitCommand()
            {
                AppContextId = appContextId,
                AppResponseCallBack = appRspMsgCallBack
            };
        }

        /// <summary>
        /// Insert sequence number to outgoing payload packet
        /// </summary>
        /// <param name="payloadPacket"></param>
        private void BuildSequencePacket(List<byte> payloadPacket)
        {
            //convert seq from uint to bytes
            byte[] seqBytes = BitConverter.GetBytes(this._sequenceNumber);
            payloadPacket.InsertRange(SequenceConstants.MsgDataSeqOffset, seqBytes);
        }

        #endregion;

        #region Rx Messages Processing
        private void ProcessRxAck(PublisherEventArgs args)
        {
            args.RxMessageType = RxMessageTypes.Ack;
        }
        private void ProcessRxNak(PublisherEventArgs args)
        {
            args.RxMessageType = RxMessageTypes.Nak;
        }
        private void ProcessRxAccept(PublisherEventArgs args)
        {
            args.RxMessageType = RxMessageTypes.Accept;
            // Acceptances and status messages keep their body with only the tag removed; they are
            // not matched to a waiting command.
            args.StackPacket.RemoveRange(SequenceConstants.ContextStartOffset, SequenceConstants.ContextTypeLength);
        }
        private void ProcessRxStatus(PublisherEventArgs args)
        {
            args.RxMessageType = RxMessageTypes.Status;
            args.StackPacket.RemoveRange(SequenceConstants.ContextStartOffset, SequenceConstants.ContextTypeLength);
        }

        private void ProcessRxResponse(PublisherEventArgs args)
        {
            uint seqNum;
            bool foundWC;

            try
            {
                // remove context type
                args.StackPacket.RemoveRange(SequenceConstants.ContextStartOffset, 
                    SequenceConstants.ContextTypeLength);

                // get sequence num
                // After the tag is stripped the packet starts with the sequence number, then the
                // sub type, then the status code, each 4 bytes, and each is removed once read so
                // what remains is only the response data.
                seqNum = BitConverter.ToUInt32(args.StackPacket.GetRange(SequenceConstants.ContextStartOffset, SequenceConstants.ContextSequenceLength).ToArray(), 0);
                args.StackPacket.RemoveRange(SequenceConstants.ContextStartOffset, 
                    SequenceConstants.ContextSequenceLength);

                // Get sub type, strip off leaving response data
                var responseSubType = BitConverter.ToUInt32(
                    args.StackPacket.GetRange(SequenceConstants.ContextStartOffset,
                        SequenceConstants.ContextSubTypeLength).ToArray(), 0);
                args.ResponseSubType = responseSubType;
                args.StackPacket.RemoveRange(SequenceConstants.ContextStartOffset, 
                    SequenceConstants.ContextSubTypeLength);

                // Get status code, strip off leaving response data
                var responseStatusCode = BitConverter.ToUInt32(
                    args.StackPacket.GetRange(SequenceConstants.ContextStartOffset,
                        SequenceConstants.ContextStatusCodeLength).ToArray(), 0);
                args.ResponseStatusCode = responseStatusCode;
                args.StackPacket.RemoveRange(SequenceConstants.ContextStartOffset, 
                    SequenceConstants.ContextStatusCodeLength);
                
            }
            catch (Exception exp)
            {
                // Wrapped and rethrown so that OnNotification flags the packet as a decode
                // failure.
                throw new ReceivedMessageProcessingException("Response Message Processing Error", exp);
            }

            lock (_waitingCommandsLock)
            {
                // used stored seq num to look up command
                // calling object, call back method, all stored in
                // the waiting command, write to publisher args
                if (_waitingCommands.ContainsKey(seqNum) == true)
                {
                    var waitingCommand = _waitingCommands[seqNum];
                    args.AppContextId = waitingCommand.AppContextId;
                    args.AppResponseCallBack = waitingCommand.AppResponseCallBack;

                    // determine response or call back only type
                    args.RxMessageType = (args.StackPacket.Count > 0)
                                        ? RxMessageTypes.Response
                                        : RxMessageTypes.CallBackOnly;

                    // Each response completes its command exactly once; a repeated response with
                    // the same number is then reported as unrecognised.
                    this._waitingCommands.Remove(seqNum);
                    foundWC = true;
                }
                else
                {
                    foundWC = false;
                }
            }

            // output log message
            if (foundWC == false)
            {
                // An unmatched response keeps the sub type and status on the args but has no
                // callback or context id, and its message type stays unset.
                ApplicationLog.Debug("SequenceManager:UNRECOGNIZED SEQUENCE NUMBER", false, null);
            }
        }

        #endregion
        #endregion

    }
}

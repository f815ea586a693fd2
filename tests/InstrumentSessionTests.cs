/*
 * Runs SequenceManager over loopback TCP against an InstrumentStandIn started for each test; the
 * constructor starts the listener and connects, and Dispose disconnects and stops it. The Recorder
 * serves as both listener and log, so each test reads what SequenceManager passes up, in arrival
 * order, through Recorder.Next.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using CalroVex.CommsSequence;
using CalroVex.EventObserver;
using CalroVex.Stubs;
using CalroVex.WireMessage;
using Xunit;
using static CalroVex.Comms.Tests.Recorder;

namespace CalroVex.Comms.Tests
{
    /// <summary>
    /// SequenceManager as a caller uses it, against the instrument's stand-in on this machine.
    /// </summary>
    public class InstrumentSessionTests : IDisposable
    {
        private readonly InstrumentStandIn _instrument = new InstrumentStandIn();
        private readonly SequenceManager _sequenceManager = new SequenceManager();
        private readonly Recorder _recorder = new Recorder();

        /// <summary>
        /// xUnit builds a new instance for each test, so each gets its own listener on the fixed
        /// port; Start must come before ConnectToInstrument or the connection is refused.
        /// </summary>
        public InstrumentSessionTests()
        {
            _instrument.Start();
            _sequenceManager.ApplicationLog = _recorder;
            _sequenceManager.RegisterListener(_recorder);
            _sequenceManager.ConnectToInstrument(IPAddress.Loopback);
        }

        public void Dispose()
        {
            _sequenceManager.DisconnectFromInstrument();
            _instrument.Stop();
        }

        private void LogIn()
        {
            // InstrumentStandIn echoes whatever follows the LGIN tag in its ACPT reply, so the
            // Accept should carry just "user", followed by a STAT holding four zero status bytes.
            _sequenceManager.SendWireLogin(new WireLogin() { ByteList = Bytes(InstrumentStandIn.LoginTag + "user") });
            var accept = _recorder.Next();
            Assert.Equal(RxMessageTypes.Accept, accept.RxMessageType);
            Assert.Equal(Bytes("user"), accept.StackPacket);
            var status = _recorder.Next();
            Assert.Equal(RxMessageTypes.Status, status.RxMessageType);
            Assert.Equal(Bytes("\0\0\0\0"), status.StackPacket);
        }

        [Fact]
        public void ResponsesReturnToTheCommandsThatAskedForThem()
        {
            LogIn();
            Action<uint, uint, uint, List<byte>> measure = (id, subType, code, data) => { };
            Action<uint, uint, uint, List<byte>> stop = (id, subType, code, data) => { };
            _sequenceManager.SendWireCommand(new WireCommand() { ByteList = Bytes("MEASdata") }, 11, measure);
            _sequenceManager.SendWireCommand(new WireCommand() { ByteList = Bytes("STOP") }, 22, stop);

            // Each command should bring an Ack and then its response, in sending order; the
            // response carries that command's context id and callback, with its tag as the sub
            // type, and STOP, which has no data, is expected as CallBackOnly rather than Response.
            foreach (var (contextId, callBack, tag, data, type) in new[]
            {
                (11u, measure, "MEAS", "data", RxMessageTypes.Response),
                (22u, stop, "STOP", "", RxMessageTypes.CallBackOnly)
            })
            {
                Assert.Equal(RxMessageTypes.Ack, _recorder.Next().RxMessageType);
                var response = _recorder.Next();
                Assert.Equal(type, response.RxMessageType);
                Assert.Equal(contextId, response.AppContextId);
                Assert.Same(callBack, response.AppResponseCallBack);
                Assert.Equal(BitConverter.ToUInt32(Bytes(tag).ToArray(), 0), response.ResponseSubType);
                Assert.Equal(0u, response.ResponseStatusCode);
                Assert.Equal(Bytes(data), response.StackPacket);
            }
        }

        [Fact]
        public void WithdrawnCommandsResponseIsLoggedAsUnrecognised()
        {
            // Before any login InstrumentStandIn answers NAK and sends no response, so the test
            // builds one itself after RemoveWaitingCommand.
            _sequenceManager.SendWireCommand(new WireCommand() { ByteList = Bytes("MEAS") }, 11, (id, subType, code, data) => { });
            Assert.Equal(RxMessageTypes.Nak, _recorder.Next().RxMessageType);

            _sequenceManager.RemoveWaitingCommand();
            // Sequence number 0, sub type MEAS, status 0 and no data; with the command removed it
            // should pass up unsorted, with no callback, and be logged.
            var response = new PublisherEventArgs() { StackPacket = Bytes("RSP \0\0\0\0MEAS\0\0\0\0") };
            _sequenceManager.OnNotification(null, response);

            Assert.Same(response, _recorder.Next());
            Assert.Null(response.AppResponseCallBack);
            Assert.Equal(RxMessageTypes.Unset, response.RxMessageType);
            Assert.Contains("SequenceManager:UNRECOGNIZED SEQUENCE NUMBER", _recorder.Logged);
        }

        [Fact]
        public void OnlyALostConnectionIsReportedAsAFault()
        {
            LogIn();
            // After a deliberate disconnect nothing may arrive within half a second, whereas Stop
            // ending the second connection from the instrument side must give exactly one
            // SocketLayer fault and one log line; with the listener stopped, a third connect must
            // throw.
            _sequenceManager.DisconnectFromInstrument();
            Assert.False(_recorder.Received.TryTake(out _, 500));

            _sequenceManager.ConnectToInstrument(IPAddress.Loopback);
            _instrument.Stop();
            var lost = _recorder.Next();
            Assert.Equal(RxPacketErrorLayers.SocketLayer, lost.RxPacketErrorLayer);
            Assert.NotNull(lost.RxException);
            Assert.Single(_recorder.Logged);
            Assert.False(_recorder.Received.TryTake(out _, 500));

            Assert.ThrowsAny<SocketException>(() => _sequenceManager.ConnectToInstrument(IPAddress.Loopback));
        }
    }
}

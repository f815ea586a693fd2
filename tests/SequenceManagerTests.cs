/*
 * Tests SequenceManager's decoding with no connection: each packet goes straight to OnNotification
 * as SocketManager would hand it up, and the Recorder registered in the constructor collects what
 * comes out. Notify injects one packet and returns the next message passed up.
 */
using CalroVex.Common;
using CalroVex.CommsSequence;
using CalroVex.EventObserver;
using Xunit;
using static CalroVex.Comms.Tests.Recorder;

namespace CalroVex.Comms.Tests
{
    /// <summary>
    /// Packets handed to SequenceManager.OnNotification as SocketManager hands them on.
    /// </summary>
    public class SequenceManagerTests
    {
        private readonly SequenceManager _sequenceManager = new SequenceManager();
        private readonly Recorder _recorder = new Recorder();

        public SequenceManagerTests()
        {
            _sequenceManager.RegisterListener(_recorder);
        }

        private PublisherEventArgs Notify(string packet)
        {
            _sequenceManager.OnNotification(null, new PublisherEventArgs() { StackPacket = Bytes(packet) });
            return _recorder.Next();
        }

        /// <summary>
        /// Ack and Nak keep their whole packet, Accept and Status lose their four-byte tag, and an
        /// unknown tag passes up untouched as Unset.
        /// </summary>
        [Theory]
        [InlineData("ACK body", RxMessageTypes.Ack, "ACK body")]
        [InlineData("NAK body", RxMessageTypes.Nak, "NAK body")]
        [InlineData("ACPTbody", RxMessageTypes.Accept, "body")]
        [InlineData("STATbody", RxMessageTypes.Status, "body")]
        [InlineData("WHATbody", RxMessageTypes.Unset, "WHATbody")]
        public void EachPacketIsSortedByItsTag(string packet, RxMessageTypes type, string body)
        {
            var args = Notify(packet);

            Assert.Equal(type, args.RxMessageType);
            Assert.Equal(Bytes(body), args.StackPacket);
            Assert.Equal(RxPacketErrorLayers.NoError, args.RxPacketErrorLayer);
        }

        [Fact]
        public void TruncatedResponseIsFlaggedAsDecodeFault()
        {
            // Only three bytes follow the sequence number, short of a four-byte sub type and a
            // status, so decoding should fail and pass up as a PacketDecodeLayer fault.
            var args = Notify("RSP \0\0\0\0SUB");

            Assert.Equal(RxPacketErrorLayers.PacketDecodeLayer, args.RxPacketErrorLayer);
            Assert.IsType<ReceivedMessageProcessingException>(args.RxException);
        }

        [Fact]
        public void EmptyAndErroredPacketsAreNotDecoded()
        {
            // An empty packet should not be passed up at all, while one already flagged by the
            // socket layer should pass up as the same object, unsorted and unchanged.
            _sequenceManager.OnNotification(null, new PublisherEventArgs() { StackPacket = Bytes("") });
            Assert.Empty(_recorder.Received);

            var errored = new PublisherEventArgs()
            {
                StackPacket = Bytes("ACK "),
                RxPacketErrorLayer = RxPacketErrorLayers.SocketLayer
            };
            _sequenceManager.OnNotification(null, errored);

            Assert.Same(errored, _recorder.Next());
            Assert.Equal(RxMessageTypes.Unset, errored.RxMessageType);
            Assert.Equal(Bytes("ACK "), errored.StackPacket);
            Assert.Equal(RxPacketErrorLayers.SocketLayer, errored.RxPacketErrorLayer);
        }
    }
}

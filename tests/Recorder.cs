/*
 * Records what a SequenceManager passes up, as listener and as log, in thread-safe collections so
 * tests can read them from another thread; Next waits up to five seconds and fails the test if
 * nothing arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using CalroVex.EventObserver;
using CalroVex.MercuryDeviceSupport;
using Xunit;

namespace CalroVex.Comms.Tests
{
    /// <summary>
    /// A listener and application log that keeps what it is handed, for the tests to read.
    /// </summary>
    public class Recorder : IEventListener, IMercuryInstrumentLogDelegate
    {
        public BlockingCollection<PublisherEventArgs> Received { get; } = new BlockingCollection<PublisherEventArgs>();
        public ConcurrentQueue<string> Logged { get; } = new ConcurrentQueue<string>();

        public static List<byte> Bytes(string text)
        {
            // Latin1 maps each char below 256 to one byte, so strings such as "\0\0\0\0" give
            // exact raw bytes.
            return new List<byte>(Encoding.Latin1.GetBytes(text));
        }

        public void OnNotification(IEventPublisher publisher, PublisherEventArgs args)
        {
            Received.Add(args);
        }

        public void Debug(string message, bool isError, Exception exception)
        {
            // Only the message is kept; the error flag and exception are dropped.
            Logged.Enqueue(message);
        }

        public PublisherEventArgs Next()
        {
            Assert.True(Received.TryTake(out var args, 5000), "nothing reached the listener");
            return args;
        }
    }
}

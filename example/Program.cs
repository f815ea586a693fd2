/*
 * Connects a SequenceManager to an instrument, logs in, sends two tagged commands with context ids
 * 1 and 2, and waits up to five seconds for both answers before disconnecting. Answers reach Main
 * through the listener role: OnNotification prints every message and, for responses, runs the
 * callback carried in the args, which prints the answer and counts down the latch Main waits on.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using CalroVex.CommsSequence;
using CalroVex.EventObserver;
using CalroVex.WireMessage;

namespace CalroVex.Example
{
    /// <summary>
    /// Logs in to the instrument at the address given, 127.0.0.1 when none is, sends two commands
    /// and prints what comes back to each; as the listener it prints every message it is handed.
    /// </summary>
    public class Program : IEventListener
    {
        public static void Main(string[] args)
        {
            // Counts one per answered command; if a response never reaches a callback, Wait
            // returns false and "timed out" is printed.
            var answered = new CountdownEvent(2);
            Action<uint, uint, uint, List<byte>> printResponse = (contextId, subType, statusCode, data) =>
            {
                // On a little-endian machine GetBytes turns the sub type back into its four tag
                // bytes, so MEAS prints as text.
                Console.WriteLine($"context {contextId}: sub type {Text(BitConverter.GetBytes(subType))}, status {statusCode}, data \"{Text(data.ToArray())}\"");
                answered.Signal();
            };

            var sequenceManager = new SequenceManager();
            sequenceManager.ApplicationLog = new ConsoleLog();
            sequenceManager.RegisterListener(new Program());
            sequenceManager.ConnectToInstrument(IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1"));
            sequenceManager.SendWireLogin(new WireLogin() { ByteList = Bytes("LGINexample") });
            sequenceManager.SendWireCommand(new WireCommand() { ByteList = Bytes("MEASvoltage") }, 1, printResponse);
            sequenceManager.SendWireCommand(new WireCommand() { ByteList = Bytes("STOP") }, 2, printResponse);
            Console.WriteLine(answered.Wait(TimeSpan.FromSeconds(5)) ? "both commands answered" : "timed out");
            sequenceManager.DisconnectFromInstrument();
        }

        public void OnNotification(IEventPublisher publisher, PublisherEventArgs args)
        {
            Console.WriteLine($"{args.RxMessageType}, error layer {args.RxPacketErrorLayer}, {args.StackPacket.Count} bytes left");
            // The callback runs here, in the listener, so without this neither command would
            // signal the latch; STOP carries no data and the tests expect its answer as
            // CallBackOnly, so both types must be handled.
            if (args.RxMessageType == RxMessageTypes.Response || args.RxMessageType == RxMessageTypes.CallBackOnly)
            {
                args.AppResponseCallBack(args.AppContextId, args.ResponseSubType, args.ResponseStatusCode, args.StackPacket);
            }
        }

        private static List<byte> Bytes(string text)
        {
            return new List<byte>(Encoding.ASCII.GetBytes(text));
        }

        private static string Text(byte[] bytes)
        {
            return Encoding.ASCII.GetString(bytes);
        }
    }
}

// Stand-in for the instrument, which no machine here has: it listens on this machine at
// SocketManager's port and answers each connection from what it is sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CalroVex.CommsSocket;

namespace CalroVex.Stubs
{
    /// <summary>
    /// Answers a login with "ACPT" and its data, then a "STAT" with status 0; any other packet
    /// before the login with "NAK "; a command after it with "ACK ", then "RSP ", its sequence
    /// number, its tag as sub type, status 0 and its data.
    /// </summary>
    public class InstrumentStandIn
    {
        public const string LoginTag = "LGIN";
        private const int FieldLength = 4;
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, SocketManager.InstrumentPort);
        private readonly List<TcpClient> _connections = new List<TcpClient>();

        public static void Main()
        {
            new InstrumentStandIn().Start();
            Console.WriteLine("Instrument stand-in listening on 127.0.0.1:" + SocketManager.InstrumentPort);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(AcceptConnections) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_connections)
            {
                _connections.ForEach(connection => connection.Close());
            }
        }

        private void AcceptConnections()
        {
            try
            {
                while (true)
                {
                    var connection = _listener.AcceptTcpClient();
                    lock (_connections)
                    {
                        _connections.Add(connection);
                    }
                    new Thread(() => Answer(connection)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private static void Answer(TcpClient connection)
        {
            var loggedIn = false;
            var status = new byte[FieldLength];
            try
            {
                var stream = connection.GetStream();
                var lengthBytes = new byte[FieldLength];
                while (true)
                {
                    stream.ReadExactly(lengthBytes);
                    var packet = new byte[BitConverter.ToUInt32(lengthBytes, 0)];
                    stream.ReadExactly(packet);
                    var tag = packet[..FieldLength];
                    if (Encoding.ASCII.GetString(tag) == LoginTag)
                    {
                        loggedIn = true;
                        Send(stream, "ACPT", packet[FieldLength..]);
                        Send(stream, "STAT", status);
                    }
                    else if (!loggedIn)
                    {
                        Send(stream, "NAK ");
                    }
                    else
                    {
                        Send(stream, "ACK ");
                        Send(stream, "RSP ", packet[FieldLength..(2 * FieldLength)], tag, status, packet[(2 * FieldLength)..]);
                    }
                }
            }
            catch (Exception)
            {
                // the connection ended
            }
            finally
            {
                connection.Close();
            }
        }

        private static void Send(Stream stream, string tag, params byte[][] fields)
        {
            var packet = new List<byte>(Encoding.ASCII.GetBytes(tag));
            foreach (var field in fields)
            {
                packet.AddRange(field);
            }
            stream.Write(BitConverter.GetBytes((uint)packet.Count));
            stream.Write(packet.ToArray());
        }
    }
}

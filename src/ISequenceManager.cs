/*
 * Declares the calls to connect to and disconnect from an instrument by IP address, send a login
 * message, and send commands with a context id and a callback for the reply.
 */
using System;
using System.Net;
using CalroVex.WireMessage;

namespace CalroVex.CommsSequence
{
    public interface ISequenceManager
    {
        void DisconnectFromInstrument();
        void ConnectToInstrument(IPAddress instHostAddress);
        void SendWireLogin(WireLogin msg);
        void SendWireCommand(WireCommand cmd, uint appContextId,
            Action<uint, uint, uint, System.Collections.Generic.List<byte>> appRspMsgCallBack);
    }
}

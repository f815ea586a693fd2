using System;

namespace CalroVex.EventObserver
{
    /// <summary>
    /// The layers at which receiving a packet failed.
    /// </summary>
    [Flags]
    public enum RxPacketErrorLayers
    {
        NoError = 0,
        SocketLayer = 1,
        PacketDecodeLayer = 2
    }
}

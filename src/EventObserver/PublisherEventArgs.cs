using System;
using System.Collections.Generic;

namespace CalroVex.EventObserver
{
    /// <summary>
    /// A received packet and what each layer has learnt of it on its way up.
    /// </summary>
    public class PublisherEventArgs : EventArgs
    {
        public List<byte> StackPacket { get; set; }
        public RxPacketErrorLayers RxPacketErrorLayer { get; set; }
        public Exception RxException { get; set; }
        public RxMessageTypes RxMessageType { get; set; }
        public uint ResponseSubType { get; set; }
        public uint ResponseStatusCode { get; set; }
        public uint AppContextId { get; set; }
        public Action<uint, uint, uint, List<byte>> AppResponseCallBack { get; set; }
    }
}

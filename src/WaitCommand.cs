/*
 * Holds, for each sent command, the caller's context id and reply callback until its response is
 * matched.
 */
using System.Collections.Generic;
using System;

namespace CalroVex.CommsSequence
{
    public class WaitCommand
    {
        public uint AppContextId { get; set; }
        public Action<uint, uint, uint, List<byte>> AppResponseCallBack { get; set; }
    }
}

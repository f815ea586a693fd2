using System.Collections.Generic;

namespace CalroVex.WireMessage
{
    /// <summary>
    /// A login packet for the instrument, sent as it is, without a sequence number.
    /// </summary>
    public class WireLogin
    {
        public List<byte> ByteList { get; set; }
    }
}

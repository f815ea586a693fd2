using System.Collections.Generic;

namespace CalroVex.WireMessage
{
    /// <summary>
    /// A command for the instrument: a 4-byte ASCII type tag followed by the command's data.
    /// </summary>
    public class WireCommand
    {
        public List<byte> ByteList { get; set; }
    }
}

using System;
using CalroVex.MercuryDeviceSupport;

namespace CalroVex.InstrumentSupport
{
    /// <summary>
    /// A log that discards everything, used until the application sets its own.
    /// </summary>
    public class NullApplicationLogger : IMercuryInstrumentLogDelegate
    {
        public void Debug(string message, bool isError, Exception exception)
        {
        }
    }
}

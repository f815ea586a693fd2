using System;

namespace CalroVex.MercuryDeviceSupport
{
    /// <summary>
    /// The application's log, as the comms layers write to it.
    /// </summary>
    public interface IMercuryInstrumentLogDelegate
    {
        void Debug(string message, bool isError, Exception exception);
    }
}

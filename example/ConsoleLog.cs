using System;
using CalroVex.MercuryDeviceSupport;

namespace CalroVex.Example
{
    /// <summary>
    /// The application's log, written to the console.
    /// </summary>
    public class ConsoleLog : IMercuryInstrumentLogDelegate
    {
        public void Debug(string message, bool isError, Exception exception)
        {
            Console.WriteLine((isError ? "log error: " : "log: ") + message + (exception == null ? "" : " " + exception.Message));
        }
    }
}

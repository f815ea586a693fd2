using System;

namespace CalroVex.Common
{
    /// <summary>
    /// A received message that could not be decoded.
    /// </summary>
    public class ReceivedMessageProcessingException : Exception
    {
        public ReceivedMessageProcessingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

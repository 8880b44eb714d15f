/*
 * Extends Exception with an optional unsigned error code that is appended to the reported message
 * text.
 */
using System;

namespace Syretec.Meter.Protocols
{
    public class MeterProtocolException : Exception
    {
        public uint ErrorCode { get; }

        public MeterProtocolException() : base()
        {
        }

        /// <summary>
        /// Leaves the base message at its default, so Message is that default text plus the code.
        /// </summary>
        public MeterProtocolException(uint errorCode)
        {
            ErrorCode = errorCode;
        }

        public MeterProtocolException(string message) : base(message)
        {
        }

        public MeterProtocolException(string message, uint errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public MeterProtocolException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public MeterProtocolException(string message, Exception innerException, uint errorCode) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public override string Message
        {
            get
            {
                // Constructors without an errorCode leave it at zero, which reports the base
                // message unchanged; one specific code appends fixed text, and any other code is
                // appended in uppercase hex, so 255 yields " 0xFF".
                switch (ErrorCode)
                {
                    case 0: return base.Message;
                    case 0x80050000u: return base.Message + " Нет связи с ПУ";
                    default: return base.Message + " 0x" + ErrorCode.ToString("X");
                }
            }
        }
    }
}

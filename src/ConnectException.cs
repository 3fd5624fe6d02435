/*
 * Carries a gateway failure code with the error text, and formats it into Message in both decimal
 * and hex.
 */
using System;
using System.Runtime.Serialization;

namespace Connect.Interop
{
    [Serializable]
    public class ConnectException : ApplicationException
    {
        public int ReturnCode { get; set; }
        public uint BrewCode { get; set; }

        public override string Message
        {
            get
            {
                // ReturnCode fills both format slots, so "Unable to install package!" with code 5
                // reads "Unable to install package! - 5 (0x00000005)"; a code of -1 prints as
                // 0xFFFFFFFF.
                return String.Format("{0} - {1} (0x{1:X8})", base.Message, ReturnCode);
            }
        }

        public ConnectException()
        {
        }

        public ConnectException(string message) : base(message)
        {
        }

        public ConnectException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Chains to the message-only constructor and then sets ReturnCode; the BrewCode overloads
        /// build on these two in the same way.
        /// </summary>
        public ConnectException(string message, int returnCode) : this(message)
        {
            ReturnCode = returnCode;
        }

        public ConnectException(string message, int returnCode, Exception inner) : this(message, inner)
        {
            ReturnCode = returnCode;
        }

        public ConnectException(string message, int returnCode, uint brewCode)
            : this(message, returnCode)
        {
            BrewCode = brewCode;
        }

        public ConnectException(string message, int returnCode, uint brewCode, Exception inner)
            : this(message, returnCode, inner)
        {
            BrewCode = brewCode;
        }

        protected ConnectException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}

/*
 * Plain exception type with the three usual constructors, each passing message and inner exception
 * unchanged to Exception and adding no state.
 */
using System;

namespace CA.Core.Acap
{
    [Serializable]
    public class AcapFileParseException : Exception
    {
        public AcapFileParseException()
        {
        }

        public AcapFileParseException(string message)
            : base(message)
        {
        }

        public AcapFileParseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

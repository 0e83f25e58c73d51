using System;

namespace PortablePersonality.Protocol
{
    public class PpException : Exception
    {
        public PpException(string message)
            : base(message)
        { }
    }

    /// <summary>
    /// Thrown when a received frame or its payload cannot be parsed.
    /// </summary>
    public class PpCommandParserException : PpException
    {
        public PpCommandParserException(string message)
            : base(message)
        { }
    }
}

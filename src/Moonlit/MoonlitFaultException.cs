/*
 * Exception for the library's own faults, such as a blank connection string found when the
 * distributed cache is resolved.
 */
using System;

namespace Moonlit
{
    public class MoonlitFaultException : Exception
    {
        public MoonlitFaultException(string message)
            : base(message)
        {
        }
    }
}

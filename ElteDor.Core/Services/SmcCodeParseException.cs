using System;

namespace ElteDor.Core.Services
{
    /// <summary>
    /// Raised with a user-facing message when a typed SMC error code is blank or not a number.
    /// </summary>
    public class SmcCodeParseException : Exception
    {
        public SmcCodeParseException(string message) : base(message)
        {
        }
    }
}

/*
 * An exception type that carries only a message and adds no data of its own.
 */
using System;

namespace ElteDor.Core.Services
{
    public class PanicImageOcrException : Exception
    {
        public PanicImageOcrException(string message) : base(message)
        {
        }
    }
}

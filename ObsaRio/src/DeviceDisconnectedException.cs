/*
 * Defines an internal IOException subtype whose two constructors pass a message, and optionally an
 * inner exception, straight to the base class.
 */
using System;

namespace ObsaRio
{
    internal class DeviceDisconnectedException : System.IO.IOException
    {
        public DeviceDisconnectedException(string message)
            : base(message) { }
        public DeviceDisconnectedException(string message, System.Exception inner)
            : base(message, inner) { }
    }
}

/*
 * Event data that carries one log message, set once by the constructor.
 */
using System;

namespace calmeVik.VPNClient
{
    public class VPNLogEventArgs : EventArgs
    {
        public VPNLogEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}

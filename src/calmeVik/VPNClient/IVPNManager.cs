/*
 * Declares the connection states and the manager contract for a protocol. Connect takes server,
 * user and password. Results come back through the log and connection events, and Connected
 * reports the current state.
 */
using System;

namespace calmeVik.VPNClient
{
    #region VPNConnectionStatus Enum

    /// <summary>
    /// Connecting is the first member, so it is the zero default value.
    /// </summary>
    internal enum VPNConnectionStatus
    {
        Connecting,
        Connected,
        NotConnected,
        Interrupted
    }

    #endregion

    #region IVPNManager Interface

    internal interface IVPNManager
    {
        bool Connected { get; }
        void Disconnect();
        void Connect(string server, string user, string pass);

        #region Events
        event EventHandler<VPNLogEventArgs> VPNLog;
        event EventHandler<EventArgs> VPNConnected;
        event EventHandler<EventArgs> VPNNotConnected;
        event EventHandler<EventArgs> VPNDisconnected;
        #endregion

        int DebugLevelNew
        {
            get; set;
        }
        bool ForceSecureDNS { get; set; }
    }

    #endregion
}

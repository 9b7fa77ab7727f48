// Stand-in for the OpenVPNUtils library's connection state.
using System;

namespace OpenVPNUtils.States
{
    public enum VPNConnectionState
    {
        Initializing,
        Running,
        Stopping,
        Stopped,
        Error
    }

    public class StateSnapshot
    {
        public StateSnapshot(VPNConnectionState connectionState)
        {
            ConnectionState = connectionState;
        }

        public VPNConnectionState ConnectionState { get; private set; }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(StateSnapshot newState)
        {
            NewState = newState;
        }

        public StateSnapshot NewState { get; private set; }
    }

    /// <summary>
    /// Stopped until the connection starts; each change raises StateChanged.
    /// </summary>
    public class State
    {
        private VPNConnectionState connectionState = VPNConnectionState.Stopped;

        public event EventHandler<StateChangedEventArgs> StateChanged;

        public StateSnapshot CreateSnapshot()
        {
            return new StateSnapshot(connectionState);
        }

        internal void Change(VPNConnectionState newState)
        {
            connectionState = newState;
            if (StateChanged != null)
                StateChanged(this, new StateChangedEventArgs(CreateSnapshot()));
        }
    }
}

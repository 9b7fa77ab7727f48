// Stand-in for the DotRas library's dialler: this host has no RAS and no VPN server, so a dial
// goes through the steps of a RAS dial and reaches the server by resolving its name.
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace DotRas
{
    public enum RasConnectionState
    {
        OpenPort, PortOpened, ConnectDevice, DeviceConnected, AllDevicesConnected, Authenticate,
        AuthNotify, AuthRetry, AuthCallback, AuthChangePassword, AuthProject, AuthLinkSpeed, AuthAck,
        ReAuthenticate, Authenticated, PrepareForCallback, WaitForModemReset, WaitForCallback, Projected,
        StartAuthentication, CallbackComplete, LogonNetwork, SubEntryConnected, SubEntryDisconnected,
        ApplySettings, Interactive, RetryAuthentication, CallbackSetByCaller, PasswordExpired, InvokeEapUI,
        Connected, Disconnected
    }

    public class RasHandle
    {
    }

    public class RasEapOptions
    {
        /// <summary>
        /// The arguments are ignored here, whereas DotRas keeps them as the EAP options of the
        /// dial.
        /// </summary>
        public RasEapOptions(bool nonInteractive, bool logOn, bool preview)
        {
        }
    }

    public class RasDialOptions
    {
        public RasDialOptions(bool usePrefixSuffix, bool pausedStates, bool setModemSpeaker, bool setSoftwareCompression, bool disableConnectedUI, bool disableReconnectUI, bool disableReconnect, bool noUser, bool router, bool customDial)
        {
        }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(RasConnectionState state, int errorCode)
        {
            State = state;
            ErrorCode = errorCode;
        }

        public RasConnectionState State { get; private set; }
        public int ErrorCode { get; private set; }
    }

    public class DialCompletedEventArgs : AsyncCompletedEventArgs
    {
        public DialCompletedEventArgs(Exception error, bool cancelled, bool timedOut, bool connected)
            : base(error, cancelled, null)
        {
            TimedOut = timedOut;
            Connected = connected;
        }

        public bool TimedOut { get; private set; }
        public bool Connected { get; private set; }
    }

    public class RasDialer
    {
        private volatile bool cancelled;

        /// <summary>
        /// Dial never reads Credentials, so no authentication takes place, whereas DotRas sends
        /// them to the server.
        /// </summary>
        public NetworkCredential Credentials { get; set; }
        public RasEapOptions EapOptions { get; set; }
        public int HangUpPollingInterval { get; set; }
        public RasDialOptions Options { get; set; }
        public ISynchronizeInvoke SynchronizingObject { get; set; }
        public string EntryName { get; set; }
        public string PhoneBookPath { get; set; }
        public int Timeout { get; set; }
        public bool IsBusy { get; private set; }

        public event EventHandler<StateChangedEventArgs> StateChanged;
        public event EventHandler<DialCompletedEventArgs> DialCompleted;
        public event EventHandler<ErrorEventArgs> Error;

        /// <summary>
        /// Dials the entry EntryName of PhoneBookPath on a background thread.
        /// </summary>
        public RasHandle DialAsync()
        {
            IsBusy = true;
            cancelled = false;
            new Thread(Dial) { IsBackground = true }.Start();
            // The handle is an empty object tied to no connection, whereas DotRas returns the
            // handle of the connection being dialled.
            return new RasHandle();
        }

        public void DialAsyncCancel()
        {
            cancelled = true;
        }

        private void Dial()
        {
            Exception error = null;
            bool timedOut = false;
            try
            {
                RasPhoneBook book = new RasPhoneBook();
                book.Open(PhoneBookPath);
                if (!book.Entries.Contains(EntryName))
                    error = Fail(RasConnectionState.OpenPort, 623, "The system could not find the phone book entry for this connection.");
                else if (Reached(RasConnectionState.OpenPort) && Reached(RasConnectionState.PortOpened) && Reached(RasConnectionState.ConnectDevice))
                {
                    // Where DotRas dials the VPN server, this only resolves the entry's
                    // PhoneNumber as a host name, waiting at most Timeout milliseconds.
                    Task<IPAddress[]> lookup = Dns.GetHostAddressesAsync(book.Entries[EntryName].PhoneNumber);
                    try
                    {
                        timedOut = !lookup.Wait(Timeout);
                    }
                    catch (AggregateException)
                    {
                        error = Fail(RasConnectionState.ConnectDevice, 868, "The remote connection was not made because the name of the remote access server did not resolve.");
                    }
                    if (!timedOut && error == null && Reached(RasConnectionState.DeviceConnected) && Reached(RasConnectionState.AllDevicesConnected)
                        && Reached(RasConnectionState.Authenticate) && Reached(RasConnectionState.Authenticated) && Reached(RasConnectionState.Connected))
                    {
                        IsBusy = false;
                        RasConnection.Open(EntryName);
                        Events.Raise(SynchronizingObject, DialCompleted, this, new DialCompletedEventArgs(null, false, false, true));
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
                Events.Raise(SynchronizingObject, Error, this, new ErrorEventArgs(ex));
            }
            IsBusy = false;
            Events.Raise(SynchronizingObject, DialCompleted, this, new DialCompletedEventArgs(error, cancelled, timedOut, false));
        }

        private bool Reached(RasConnectionState state)
        {
            if (cancelled)
                return false;
            Events.Raise(SynchronizingObject, StateChanged, this, new StateChangedEventArgs(state, 0));
            return true;
        }

        private Exception Fail(RasConnectionState state, int errorCode, string message)
        {
            Events.Raise(SynchronizingObject, StateChanged, this, new StateChangedEventArgs(state, errorCode));
            return new Exception(message);
        }
    }

    internal static class Events
    {
        /// <summary>
        /// Raises the event through the synchronizing object when one is set and needs it.
        /// </summary>
        internal static void Raise<T>(ISynchronizeInvoke synchronizingObject, EventHandler<T> handler, object sender, T e)
        {
            if (handler == null)
                return;
            if (synchronizingObject != null && synchronizingObject.InvokeRequired)
                synchronizingObject.BeginInvoke(handler, new object[] { sender, e });
            else
                handler(sender, e);
        }
    }
}

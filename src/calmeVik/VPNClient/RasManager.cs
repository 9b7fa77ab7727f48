/*
 * Runs a RAS VPN connection through DotRas; subclasses choose the entry name, device and strategy
 * and adjust the entry. Connect first removes any old entry, hangs up and clears registry traces,
 * then adds a fresh entry to the user phone book and dials it asynchronously. The dialer reports
 * progress and failure, and failed dials are cleaned up. A connection watcher raises connected and
 * disconnected for this entry name only. The isRemoveConnectionUsed flag stops a disconnect or a
 * dropped-connection event from starting a second removal while one is already running.
 */
using DotRas;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using calmeVik.Helpers;
using System.Reflection;

namespace calmeVik.VPNClient
{
    internal abstract class RasManager : IVPNManager
    {
        private Logger logger = new Logger();
        private string appName = Assembly.GetExecutingAssembly().GetName().Name;
        private string appPath = System.Windows.Forms.Application.ExecutablePath;
        private int _debugLevelNew = 0;
        public int DebugLevelNew
        { get { return _debugLevelNew; } set { _debugLevelNew = value; } }

        private bool _forceSecureDNS;
        public bool ForceSecureDNS
        { get { return _forceSecureDNS; } set { _forceSecureDNS = value; } }

        /// <summary>
        /// Called after the entry is in the phone book and before Update, so anything a subclass
        /// sets is saved along with the base settings.
        /// </summary>
        protected abstract void ConfigRasEntry(RasEntry entry);

        public string ConnectionName { get; private set; }

        public string VPNName { get; private set; }

        public string DeviceName { get; private set; }

        public RasVpnStrategy VpnStrategy { get; private set; }

        public bool Connected { get; private set; }

        /// <summary>
        /// Read when the entry is created, so a change takes effect only on the next Connect.
        /// </summary>
        public bool DisableIPv6 { get; set; }

        public event EventHandler<VPNLogEventArgs> VPNLog;

        public event EventHandler<EventArgs> VPNConnected;

        public event EventHandler<EventArgs> VPNNotConnected;

        public event EventHandler<EventArgs> VPNDisconnected;

        public void Connect(string server, string user, string pass)
        {
            WriteLogs("Connect-RasManager - pas1");
            // Hangs up and deletes any leftover entry of the same name, so CreateConnection can
            // add a fresh one.
            RemoveConnection();
            WriteLogs("Connect-RasManager - pas2");
            if (!this.CreateConnection(server))
            {
                this.VPNLog(this, new VPNLogEventArgs("Could not add the connection to the user phone book"));
                this.VPNNotConnected(this, null);
                return;
            }
            WriteLogs("Connect-RasManager - pas3");
            // Credentials go on the dialer for each dial and are not stored on the entry.
            this.dialer.Credentials = new NetworkCredential(user, pass);
            WriteLogs("Connect-RasManager - pas4");
            // Returns as soon as dialing starts. The outcome arrives later through the dialer and
            // watcher events.
            this.connectionHandle = dialer.DialAsync();
            WriteLogs("Connect-RasManager - pas5");
        }

        public void Disconnect()
        {
            // While a dial is in progress it is cancelled, and DialCompleted then removes the
            // entry. Otherwise the entry is removed here, unless a removal is already running.
            if (this.dialer.IsBusy)
                this.dialer.DialAsyncCancel();
            else if (!this.isRemoveConnectionUsed)
                this.RemoveConnection();
        }

        private void watcher_Connected(object sender, RasConnectionEventArgs e)
        {
            // The watcher can report other RAS connections too, so only this entry name counts.
            if (e.Connection.EntryName == this.ConnectionName)
            {
                this.Connected = true;
                if (this.VPNConnected != null)
                    this.VPNConnected(sender, null);
            }
        }

        private void watcher_Disconnected(object sender, RasConnectionEventArgs e)
        {
            // Acts only after a successful connection. A dial that never connected is handled by
            // dialer_DialCompleted.
            if (this.Connected)
            {
                if (e.Connection.EntryName == this.ConnectionName)
                {
                    this.Connected = false;
                    if (this.VPNDisconnected != null)
                        this.VPNDisconnected(sender, null);
                    // A dropped connection also removes its phone-book entry, unless a removal is
                    // already in progress, for example the one that caused this hang-up.
                    if (!this.isRemoveConnectionUsed)
                        this.RemoveConnection();
                }
            }
        }

        private void dialer_StateChanged(object sender, StateChangedEventArgs e)
        {
            string status = ConnectionStateToString(e.State);

            // Only positive codes are appended; for example, code 5 adds " [Error 5]" to the state
            // text.
            if (e.ErrorCode > 0)
                status += " [Error " + e.ErrorCode + "]";

            this.VPNLog(sender, new VPNLogEventArgs(status));
        }

        private void dialer_Error(object sender, ErrorEventArgs e)
        {
            this.VPNLog(sender, new VPNLogEventArgs("Dialer_Error: " + e.GetException().Message));
        }

        private void dialer_DialCompleted(object sender, DialCompletedEventArgs e)
        {
            if (e.Cancelled)
                this.VPNLog(sender, new VPNLogEventArgs("Cancelled!"));
            else if (e.TimedOut)
                this.VPNLog(sender, new VPNLogEventArgs("Connection attempt timed out!"));
            else if (e.Error != null)
                this.VPNLog(sender, new VPNLogEventArgs("Dial Error: " + e.Error.Message));

            // Any dial that did not connect, whether cancelled, timed out or failed, removes the
            // entry and reports VPNNotConnected.
            if (!e.Connected)
            {
                this.RemoveConnection();
                this.VPNNotConnected(sender, null);
            }
        }

        private DotRas.RasPhoneBook GetUserPhoneBook()
        {
            // Returns null instead of throwing if the phone book cannot be opened, so callers must
            // allow for null.
            try
            {
                WriteLogs("GetUserPhoneBook-RasManager - pas1");
                RasPhoneBook book = new RasPhoneBook();
                WriteLogs("GetUserPhoneBook-RasManager - pas2");
                book.Open(RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User));
                WriteLogs("GetUserPhoneBook-RasManager - pas3");
                return book;
            }
            catch
            {
                WriteLogs("GetUserPhoneBook-RasManager - pas4");
                return null;
            }
        }

        private bool ConnectionExists()
        {
            return GetUserPhoneBook().Entries.Contains(this.ConnectionName);
        }

        private bool RemoveConnection()
        {
            // Set for the whole removal. It is cleared only at the end, so handlers called during
            // the hang-up skip a nested removal.
            this.isRemoveConnectionUsed = true;

            WriteLogs("RemoveConnection-RasManager - pas1");
            this.HungUpConnection();
            WriteLogs("RemoveConnection-RasManager - pas2");
            DotRas.RasPhoneBook book = GetUserPhoneBook();
            WriteLogs("RemoveConnection-RasManager - pas3");

            // Checks for a name containing ConnectionName, but removes only the entry with exactly
            // that name.
            if (book != null && book.Entries.Where(e => e.Name.Contains(this.ConnectionName)).ToList().Count > 0)
            {
                WriteLogs("RemoveConnection-RasManager - pas4");
                book.Entries.Remove(this.ConnectionName);
                WriteLogs("RemoveConnection-RasManager - pas5");
            }
            WriteLogs("RemoveConnection-RasManager - pas6");
            book = null;
            WriteLogs("RemoveConnection-RasManager - pas7");
            GC.Collect();
            WriteLogs("RemoveConnection-RasManager - pas8");
            // Registry traces are cleared on every removal, whether or not an entry was found.
            RasCacheCleaner.Clear();
            WriteLogs("RemoveConnection-RasManager - pas9");

            this.isRemoveConnectionUsed = false;

            // Always returns true; failures inside are logged or ignored.
            return true;
        }

        private bool HungUpConnection()
        {
            try
            {
                WriteLogs("HungUpConnection-RasManager - pas1");
                // Hangs up the first active connection with this entry name. Returns true only if
                // one was found and hung up; returns false if none was found or an error occurred.
                RasConnection conn = RasConnection.GetActiveConnections().FirstOrDefault(c => c.EntryName == this.ConnectionName);
                WriteLogs("HungUpConnection-RasManager - pas2");
                if (conn != null)
                {
                    WriteLogs("HungUpConnection-RasManager - pas3");
                    conn.HangUp();
                    WriteLogs("HungUpConnection-RasManager - pas4");
                    return true;
                }
            }
            catch
            {
                WriteLogs("HungUpConnection-RasManager - pas5");
                return false;
            }

            return false;
        }

        private bool CreateConnection(string server)
        {
            WriteLogs("CreateConnection-RasManager - pas1");
            var book = GetUserPhoneBook();
            WriteLogs("CreateConnection-RasManager - pas2");
            // The device is looked up by the subclass's device name among VPN devices. A null
            // entry ends creation with false.
            var entry = RasEntry.CreateVpnEntry(this.ConnectionName, server, this.VpnStrategy, RasDevice.GetDeviceByName(this.DeviceName, RasDeviceType.Vpn));
            WriteLogs("CreateConnection-RasManager - pas3");

            if (entry == null) { WriteLogs("CreateConnection-RasManager - pas4"); return false; }
            try
            {
                // If the phone book failed to open, book is null and the exception lands in the
                // catch below, so creation returns false.
                book.Entries.Add(entry);
                WriteLogs("CreateConnection-RasManager - pas5");
            }
            catch (Exception) { WriteLogs("CreateConnection-RasManager - pas6"); return false; }

            WriteLogs("CreateConnection-RasManager - pas7");
            // IPv6 is turned on unless DisableIPv6 is set.
            entry.NetworkProtocols.IPv6 = !DisableIPv6;
            WriteLogs("CreateConnection-RasManager - pas8");

            this.ConfigRasEntry(entry);

            WriteLogs("CreateConnection-RasManager - pas9");
            // The entry hangs up after 60 idle seconds and never redials or reconnects by itself,
            // so a drop reaches watcher_Disconnected.
            entry.IdleDisconnectSeconds = 60;
            entry.RedialCount = 0;
            entry.Options.ReconnectIfDropped = false;
            WriteLogs("CreateConnection-RasManager - pas10");
            // Saves the options set after the entry was added into the phone book it now belongs
            // to.
            entry.Update();
            WriteLogs("CreateConnection-RasManager - pas11");
            return true;
        }

        private static string ConnectionStateToString(RasConnectionState state)
        {
            switch (state)
            {
                case RasConnectionState.OpenPort: return "The communications port is about to be opened.";
                case RasConnectionState.PortOpened: return "The communications port has been opened successfully.";
                case RasConnectionState.ConnectDevice: return "The device is about to be connected.";
                case RasConnectionState.DeviceConnected: return "The device has connected successfully. ";
                case RasConnectionState.AllDevicesConnected: return "The devices within the device chain have all connected, a physical link has been established.";
                case RasConnectionState.Authenticate: return "The authentication process is starting.";
                case RasConnectionState.AuthNotify: return "An authentication event has occurred.";
                case RasConnectionState.AuthRetry: return "The client has requested another authentication attempt.";
                case RasConnectionState.AuthCallback: return "The remote access server has requested a callback number.";
                case RasConnectionState.AuthChangePassword: return "The client has requested to change the password on the account.";
                case RasConnectionState.AuthProject: return "The projection phase is starting.";
                case RasConnectionState.AuthLinkSpeed: return "The link speed calculation phase is starting.";
                case RasConnectionState.AuthAck: return "The authentication request is being acknowledged.";
                case RasConnectionState.ReAuthenticate: return "The authentication (after callback) phase is starting.";
                case RasConnectionState.Authenticated: return "The client has successfully completed authentication.";
                case RasConnectionState.PrepareForCallback: return "The line is about to disconnect in preparation for callback.";
                case RasConnectionState.WaitForModemReset: return "The client is delaying in order to give the modem time to reset itself in preparation for callback.";
                case RasConnectionState.WaitForCallback: return "The client is waiting for an incoming call from the remote access server.";
                case RasConnectionState.Projected: return "The projection result information has been made available.";
                case RasConnectionState.StartAuthentication: return "The user authentication is being started or reattempted.";
                case RasConnectionState.CallbackComplete: return "The client has been called back and is about to resume authentication.";
                case RasConnectionState.LogonNetwork: return "The client is logging on to the network.";
                case RasConnectionState.SubEntryConnected: return "The subentry within a multi-link connection has been connected.";
                case RasConnectionState.SubEntryDisconnected: return "The subentry within a multi-link connection has been disconnected.";
                case RasConnectionState.ApplySettings: return "The client is applying settings.";
                case RasConnectionState.Interactive: return "The client has entered an interactive state.";
                case RasConnectionState.RetryAuthentication: return "The client is starting to retry authentication.";
                case RasConnectionState.CallbackSetByCaller: return "The client has entered the callback state.";
                case RasConnectionState.PasswordExpired: return "The client password has expired.";
                case RasConnectionState.InvokeEapUI: return "The client has been paused to display a custom authentication user interface.";
                case RasConnectionState.Connected: return "The client has connected successfully.";
                case RasConnectionState.Disconnected: return "The client has disconnected or failed a connection attempt.";
                // States not listed give an empty text; only the error suffix, if any, is logged.
                default: return "";
            }
        }

        public override string ToString()
        {
            return this.VPNName;
        }

        /// <summary>
        /// The dialer and watcher are created with the instance; the constructor wires their
        /// events.
        /// </summary>
        private RasDialer dialer = new RasDialer();
        private RasConnectionWatcher watcher = new RasConnectionWatcher();
        private RasHandle connectionHandle;
        /// <summary>
        /// True only while RemoveConnection is running.
        /// </summary>
        private bool isRemoveConnectionUsed = false;

        internal RasManager(System.Windows.Forms.Form parent, string conName, string vpnName, string devName, RasVpnStrategy vpnStrategy)
        {
            this.ConnectionName = conName;
            this.VPNName = vpnName;
            this.DeviceName = devName;
            this.VpnStrategy = vpnStrategy;
            this.DisableIPv6 = false;

            this.dialer.Credentials = null;
            this.dialer.EapOptions = new RasEapOptions(false, false, false);
            this.dialer.HangUpPollingInterval = 0;
            this.dialer.Options = new RasDialOptions(false, false, false, false, false, false, false, false, false, false);
            // Passing the form makes DotRas raise dialer events through the form's invoke
            // mechanism, so handlers run on its UI thread.
            this.dialer.SynchronizingObject = parent;
            this.dialer.StateChanged += this.dialer_StateChanged;
            this.dialer.DialCompleted += this.dialer_DialCompleted;
            this.dialer.Error += this.dialer_Error;
            // EntryName and PhoneBookPath point the dialer at the user phone book, the same one
            // CreateConnection adds the entry to.
            this.dialer.EntryName = this.ConnectionName;
            this.dialer.PhoneBookPath = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User);
            // The timeout is in milliseconds: 40 * 1000 = 40 seconds before DialCompleted reports
            // a time-out.
            this.dialer.Timeout = 40 * 1000;

            this.watcher.Connected += this.watcher_Connected;
            this.watcher.Disconnected += this.watcher_Disconnected;
            this.watcher.SynchronizingObject = parent;
            // Events are enabled last, after both handlers are attached and marshalled to the
            // form.
            this.watcher.EnableRaisingEvents = true;

            StartLogger();

        }

        private void StartLogger()
        {
            string fullPath = System.Windows.Forms.Application.ExecutablePath;
            // Uses the appName field; "C:\Tools\vik.exe" with appName "vik" gives
            // "C:\Tools\debug.txt".
            string filePath = fullPath.Substring(0, fullPath.Length - appName.Length - 4) + "debug.txt";
            logger.filePath = filePath;
        }

        private void WriteLogs(string logText)
        {
            try
            {
                logger.log(logText);
            }
            catch { }
        }
    }
}

/*
 * Runs an OpenVPN client process for one protocol, TCP or UDP, and turns its state changes into
 * log, connected, not-connected and disconnected events. The constructor writes a placeholder
 * config to a temp file that every instance shares, then builds the connection over that file.
 * Connect rewrites the file with the real server and starts OpenVPN only from the Stopped or Error
 * state. Credentials are kept until OpenVPN asks for them, handed over once and then cleared. A
 * one-shot 100 ms timer calls Disconnect when OpenVPN drops back to initializing after a session
 * was up, or asks for credentials a second time while initializing.
 */
using calmeVik.Helpers;
using OpenVPNUtils;
using OpenVPNUtils.States;
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using System.Management;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace calmeVik.VPNClient
{
    internal class OpenVPNManager : IVPNManager
    {
        /// <summary>
        /// The logger's file path is set in StartLogger, and every write goes through WriteLogs, so
        /// a logging failure never interrupts a connect or disconnect.
        /// </summary>
        private Logger logger = new Logger();
        /// <summary>
        /// Used with appPath to cut the trailing "&lt;appName&gt;.exe" off the executable path; see
        /// the worked example in the constructor.
        /// </summary>
        private string appName = Assembly.GetExecutingAssembly().GetName().Name;
        private string appPath = System.Windows.Forms.Application.ExecutablePath;
        /// <summary>
        /// Sets both the connection's log level and the "verb" line of every config this class
        /// writes. The constructor assigns it before the first save, so the placeholder config
        /// already carries it.
        /// </summary>
        private int _debugLevelNew = 0;
        public int DebugLevelNew
        { get { return _debugLevelNew; } set { _debugLevelNew = value; } }

        /// <summary>
        /// Read each time a config is saved. A change only reaches OpenVPN at the next Connect,
        /// which rewrites the file.
        /// </summary>
        private bool _forceSecureDNS;
        public bool ForceSecureDNS
        { get { return _forceSecureDNS; } set { _forceSecureDNS = value; } }
        /// <summary>
        /// Static, so every instance reads and overwrites the same file. The file holds whatever
        /// the most recent Save call wrote.
        /// </summary>
        private static string openVPNConfigPath;
        /// <summary>
        /// user and pass hold the credentials only from Connect until OpenVPN_NeedLoginAndPassword
        /// hands them over and resets both to null.
        /// </summary>
        private string user;
        private string pass;

        private OpenVPNUtils.Connection vpn;
        private System.Windows.Forms.Form parent;
        private OpenVPNProtocolType protocol;
        /// <summary>
        /// Started by the state and credential handlers. Its Elapsed handler stops it and calls
        /// Disconnect, so each Start leads to one disconnect.
        /// </summary>
        private System.Timers.Timer disconnectTimer;

        public bool Connected
        { get; private set; }

        public event EventHandler<VPNLogEventArgs> VPNLog;

        public event EventHandler<EventArgs> VPNConnected;

        public event EventHandler<EventArgs> VPNNotConnected;

        public event EventHandler<EventArgs> VPNDisconnected;

        /// <summary>
        /// crt and routeUpBat hold complete config directive lines. The constructor builds them
        /// once, and every Save method writes them.
        /// </summary>
        string crt = string.Empty;
        string routeUpBat = string.Empty;
        /// <summary>
        /// Runs once, before the first instance is created, so the temp folder exists before any
        /// config is written.
        /// </summary>
        static OpenVPNManager()
        {
            openVPNConfigPath = LocateTempVPNConfig();
        }

        internal OpenVPNManager(System.Windows.Forms.Form parent, OpenVPNProtocolType protocol, int debugLevel, bool fsDNS)
        {
            // Runs first so that the WriteLogs calls later in the constructor already go to the
            // debug file.
            StartLogger();
            this._debugLevelNew = debugLevel;
            this.ForceSecureDNS = fsDNS;
            // Example: appPath "C:\Tools\vik.exe" with appName "vik" removes 3 + 4 = 7 characters
            // ("vik.exe"), leaving "C:\Tools\". The OpenVPN\config folder is then appended to
            // that.
            crt = "ca '" + this.appPath.Substring(0, this.appPath.Length - appName.Length - 4) + "\\OpenVPN\\config\\norlanor.com.crt'";
            routeUpBat = "route-up '" + this.appPath.Substring(0, this.appPath.Length - appName.Length - 4) + "\\OpenVPN\\config\\route-up.bat'";
            string exeFilePath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + @"\OpenVPN\bin\openvpn.exe";
            this.parent = parent;
            this.protocol = protocol;
            WriteLogs("s-a lansat constructorul OpenVPNManager cu debuglevel= " + DebugLevelNew.ToString());
            // Writes a config with "NotInitYet" as the server, so the file exists before the
            // connection is built over its path. Connect overwrites it with the real server.
            if (protocol == OpenVPNProtocolType.Tcp)
            {
                SaveOpenVPNConfigTCP2048("NotInitYet");
                WriteLogs("s-a executat SaveOpenVPNConfigTCP2048(NotInitYet)  din constructor");
            }
            else
            {
                SaveOpenVPNConfigUDP2048("NotInitYet");
                WriteLogs("s-a executat SaveOpenVPNConfigUDP2048(NotInitYet)  din constructor");
            }

            if (exeFilePath != null && vpn == null)
            {
                // The connection gets the executable and the shared config path. Its log lines go
                // to OpenVPN_Log, and its state and credential requests go to the handlers wired
                // just below.
                vpn = new UserSpaceConnection(exeFilePath, openVPNConfigPath, OpenVPN_Log, DebugLevelNew, false);
                vpn.Logs.DebugLevel = _debugLevelNew;
                vpn.State.StateChanged += OpenVPN_StateChanged;
                vpn.NeedLoginAndPassword += OpenVPN_NeedLoginAndPassword;
            }

            // Interval is 100 ms. It does not repeat usefully, because disconnectTimer_Elapsed
            // stops it before calling Disconnect.
            this.disconnectTimer = new System.Timers.Timer(100);
            this.disconnectTimer.Elapsed += this.disconnectTimer_Elapsed;

            // Empty subscribers keep these three events non-null, so the class can invoke them
            // directly even when the caller has not subscribed.
            this.VPNDisconnected += (a, c) =>
            {
            };
            this.VPNNotConnected += (a, c) =>
            {
            };
            this.VPNLog += (a, c) =>
            {
            };

            this.Connected = false;
        }

        /// <summary>
        /// Stopping first makes each Start fire once. With no SynchronizingObject set,
        /// System.Timers raises Elapsed on a thread-pool thread, so Disconnect runs off the UI
        /// thread.
        /// </summary>
        private void disconnectTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ((System.Timers.Timer)sender).Stop();
            this.Disconnect();
        }

        private void OpenVPN_Log(object sender, LogEventArgs e)
        {
            // Passes each OpenVPN log message on unchanged, wrapped in the class's own event args.
            this.VPNLog(sender, new VPNLogEventArgs(e.Message));
        }

        private void OpenVPN_StateChanged(object sender, StateChangedEventArgs e)
        {
            switch (e.NewState.ConnectionState)
            {
                // Initializing while Connected is true means OpenVPN restarted after a session was
                // up. The timer then disconnects instead of letting the restart go on.
                case VPNConnectionState.Initializing:
                    if (this.Connected)
                    {
                        this.disconnectTimer.Start();
                    }
                    break;
                case VPNConnectionState.Running:
                    // Running is the only state that sets Connected to true.
                    this.Connected = true;
                    this.VPNConnected(sender, null);
                    break;
                case VPNConnectionState.Stopped:
                    // Stopped after a session reports VPNDisconnected. Stopped without one was a
                    // failed attempt and reports VPNNotConnected. Both paths then clear Connected.
                    if (this.Connected)
                    {
                        this.VPNDisconnected(sender, null);
                    }
                    else
                    {
                        this.VPNNotConnected(sender, null);
                    }
                    this.Connected = false;
                    break;
                // No event is raised here; the final event comes when the Stopped state arrives.
                case VPNConnectionState.Stopping:
                    break;
                // Error and any state not listed raise VPNDisconnected and leave Connected
                // unchanged.
                case VPNConnectionState.Error:
                default:
                    this.VPNDisconnected(sender, null);
                    break;
            }
        }

        private void OpenVPN_NeedLoginAndPassword(object sender, NeedLoginAndPasswordEventArgs e)
        {
            // A null user means this attempt's credentials were already used up. So a repeat
            // request while initializing, for example after a rejected login, schedules a
            // disconnect and gets null credentials.
            if ((this.user == null) && (this.vpn.State.CreateSnapshot().ConnectionState == VPNConnectionState.Initializing))
            {
                this.disconnectTimer.Start();
            }

            e.UserName = this.user;
            e.Password = this.pass;
            // Cleared after the hand-over, so each Connect supplies its credentials to at most one
            // request.
            this.user = null;
            this.pass = null;
        }

        public void Connect(string server, string user, string pass)
        {
            // Reports failure through the events instead of throwing when no connection object
            // exists.
            if (this.vpn == null)
            {
                this.VPNLog(this, new VPNLogEventArgs("OpenVPN is not installed!"));
                this.VPNDisconnected(this, null);
                return;
            }

            // The config is rewritten before the state check, so it changes even when the call
            // then starts nothing.
            if (this.protocol == OpenVPNProtocolType.Tcp)
            {
                SaveOpenVPNConfigTCP2048(server);
                WriteLogs("s-a executat SaveOpenVPNConfigTCP2048(server)  din metoda connect");
            }
            else
            {
                SaveOpenVPNConfigUDP2048(server);
                WriteLogs("s-a executat SaveOpenVPNConfigUDP2048(server)  din metoda connect");
            }

            StateSnapshot currState = this.vpn.State.CreateSnapshot();
            // Starts OpenVPN only from Stopped or Error. In Initializing, Running or Stopping the
            // call ends after rewriting the config.
            if ((currState.ConnectionState == VPNConnectionState.Stopped) || (currState.ConnectionState == VPNConnectionState.Error))
            {
                this.user = user;
                this.pass = pass;
                // Cleared before starting, so the Stopped handler can tell a failed attempt
                // (VPNNotConnected) from a dropped session (VPNDisconnected).
                this.Connected = false;
                try
                {
                    vpn.Connect();
                }
                catch (InvalidOperationException d)
                {
                    // A start that throws InvalidOperationException is logged and reported as
                    // VPNDisconnected, not passed to the caller.
                    this.VPNLog(this, new VPNLogEventArgs(d.Message));
                    this.VPNDisconnected(this, null);
                }
            }
        }

        public void Disconnect()
        {
            // Acts only in Initializing or Running; in other states the call does nothing.
            // InvalidOperationException from the stop is ignored.
            VPNConnectionState currState = this.vpn.State.CreateSnapshot().ConnectionState;

            if (currState == VPNConnectionState.Initializing || currState == VPNConnectionState.Running)
            {
                try
                {
                    vpn.Disconnect();
                }
                catch (InvalidOperationException)
                { }

            }
        }

        /// <summary>
        /// Overwrites the shared config file with a UDP client config. It matches
        /// SaveOpenVPNConfigUDP2048 except that it has no cipher or auth lines.
        /// </summary>
        private void SaveOpenVPNConfigUDP(string server)
        {
            // Example: DebugLevelNew 4 gives the line "verb 4".
            string ovpnDebugLevel = "verb " + DebugLevelNew.ToString();

            using (StreamWriter stream = new StreamWriter(openVPNConfigPath))
            {
                stream.Write("remote ");
                stream.Write(server);
                stream.WriteLine(" 1196 udp");
                stream.WriteLine("server-poll-timeout 20");
                stream.WriteLine("client");
                stream.WriteLine("dev tap");
                stream.WriteLine("resolv-retry infinite");
                stream.WriteLine("auth-retry nointeract");
                stream.WriteLine("nobind");
                stream.WriteLine("persist-key");
                stream.WriteLine("persist-tun");
                stream.WriteLine("mute-replay-warnings");
                stream.WriteLine(crt);
                stream.WriteLine("comp-lzo");
                stream.WriteLine(ovpnDebugLevel);
                stream.WriteLine("mute 20");
                stream.WriteLine("ns-cert-type server");
                stream.WriteLine("route-method exe");
                stream.WriteLine("route-delay 2");
                // The script-security line lets OpenVPN run external scripts, which the optional
                // route-up script below needs.
                stream.WriteLine("script-security 3 system");
                // The route-up line is written only when ForceSecureDNS is set. The log line
                // records which branch was taken.
                if (ForceSecureDNS)
                {
                    stream.WriteLine(routeUpBat);
                    WriteLogs("s-a executat routeUpBat din SaveUDP");
                }
                else
                {
                    WriteLogs("nu s-a executat routeUpBat din SaveUDP");
                }
                stream.WriteLine("max-routes 5000");
                // With no file named, auth-user-pass makes OpenVPN request the user name and
                // password at run time instead of reading them from disk.
                stream.WriteLine("auth-user-pass");
                stream.WriteLine("reneg-sec 0");
                stream.WriteLine("# NLA issues");
                stream.WriteLine("route-metric 512");
                // Adds a default route for all traffic with metric 512, which the route-metric
                // line above sets.
                stream.WriteLine("route 0.0.0.0 0.0.0.0");
                // fragment and explicit-exit-notify appear only in the UDP configs; OpenVPN
                // accepts them only over UDP.
                stream.WriteLine("fragment 1300");
                stream.WriteLine("explicit-exit-notify 3");
            }
            WriteLogs("s-a executat metoda SaveOpenVPNConfigUDP cu debuglevel= " + ovpnDebugLevel);
            WriteLogs("s-a executat SaveOpenVPNConfigUDP(" + server + ") cu ForcesecureDNS= " + ForceSecureDNS.ToString());
        }

        /// <summary>
        /// The UDP config used by the constructor and by Connect for any non-TCP protocol. It adds
        /// fixed cipher and auth lines to the plain UDP version.
        /// </summary>
        private void SaveOpenVPNConfigUDP2048(string server)
        {
            string ovpnDebugLevel = "verb " + DebugLevelNew.ToString();

            using (StreamWriter stream = new StreamWriter(openVPNConfigPath))
            {
                stream.Write("remote ");
                stream.Write(server);
                stream.WriteLine(" 1196 udp");
                stream.WriteLine("server-poll-timeout 20");
                stream.WriteLine("client");
                stream.WriteLine("dev tap");
                stream.WriteLine("resolv-retry infinite");
                stream.WriteLine("auth-retry nointeract");
                stream.WriteLine("nobind");
                stream.WriteLine("persist-key");
                stream.WriteLine("persist-tun");
                stream.WriteLine("mute-replay-warnings");
                stream.WriteLine("cipher AES-256-CBC");
                stream.WriteLine("auth RSA-SHA512");
                stream.WriteLine(crt);
                stream.WriteLine("comp-lzo");
                stream.WriteLine(ovpnDebugLevel);
                stream.WriteLine("mute 20");
                stream.WriteLine("ns-cert-type server");
                stream.WriteLine("route-method exe");
                stream.WriteLine("route-delay 2");
                stream.WriteLine("script-security 3 system");
                if (ForceSecureDNS)
                {
                    stream.WriteLine(routeUpBat);
                    WriteLogs("s-a executat routeUpBat din SaveUDP");
                }
                else
                {
                    WriteLogs("nu s-a executat routeUpBat din SaveUDP");
                }
                stream.WriteLine("max-routes 5000");
                stream.WriteLine("auth-user-pass");
                stream.WriteLine("reneg-sec 0");
                stream.WriteLine("# NLA issues");
                stream.WriteLine("route-metric 512");
                stream.WriteLine("route 0.0.0.0 0.0.0.0");
                stream.WriteLine("fragment 1300");
                stream.WriteLine("explicit-exit-notify 3");
            }
            WriteLogs("s-a executat metoda SaveOpenVPNConfigUDP2048 cu debuglevel= " + ovpnDebugLevel);
            WriteLogs("s-a executat SaveOpenVPNConfigUDP2048(" + server + ") cu ForcesecureDNS= " + ForceSecureDNS.ToString());
        }

        /// <summary>
        /// The TCP config differs from the UDP one in its mute (5), script-security (2) and
        /// max-routes (1000) values. It also drops the UDP-only fragment and exit-notify lines.
        /// </summary>
        private void SaveOpenVPNConfigTCP(string server)
        {
            string ovpnDebugLevel = "verb " + DebugLevelNew.ToString();

            using (StreamWriter stream = new StreamWriter(openVPNConfigPath))
            {
                stream.Write("remote ");
                stream.Write(server);
                stream.WriteLine(" 1196 tcp");
                stream.WriteLine("server-poll-timeout 20");
                stream.WriteLine("client");
                stream.WriteLine("dev tap");
                stream.WriteLine("resolv-retry infinite");
                stream.WriteLine("auth-retry nointeract");
                stream.WriteLine("nobind");
                stream.WriteLine("persist-key");
                stream.WriteLine("persist-tun");
                stream.WriteLine("mute-replay-warnings");
                stream.WriteLine(crt);
                stream.WriteLine("comp-lzo");
                stream.WriteLine(ovpnDebugLevel);
                stream.WriteLine("mute 5");
                stream.WriteLine("ns-cert-type server");
                stream.WriteLine("route-method exe");
                stream.WriteLine("route-delay 2");
                stream.WriteLine("script-security 2 system");
                if (ForceSecureDNS)
                {
                    stream.WriteLine(routeUpBat);
                    WriteLogs("s-a executat routeUpBat din SaveTCP");
                }
                else
                {
                    WriteLogs("nu s-a executat routeUpBat din SaveTCP");
                }
                stream.WriteLine("max-routes 1000");
                stream.WriteLine("auth-user-pass");
                stream.WriteLine("reneg-sec 0");
                stream.WriteLine("# NLA issues");
                stream.WriteLine("route-metric 512");
                stream.WriteLine("route 0.0.0.0 0.0.0.0");
            }
            WriteLogs("s-a executat metoda SaveOpenVPNConfigTCP cu debuglevel= " + ovpnDebugLevel);
            WriteLogs("s-a executat SaveOpenVPNConfigTCP(" + server + ") cu ForcesecureDNS= " + ForceSecureDNS.ToString());
        }

        /// <summary>
        /// The TCP config used by the constructor and by Connect when the protocol is Tcp. It adds
        /// the same cipher and auth lines as the UDP 2048 variant.
        /// </summary>
        private void SaveOpenVPNConfigTCP2048(string server)
        {
            string ovpnDebugLevel = "verb " + DebugLevelNew.ToString();

            using (StreamWriter stream = new StreamWriter(openVPNConfigPath))
            {
                stream.Write("remote ");
                stream.Write(server);
                stream.WriteLine(" 1196 tcp");
                stream.WriteLine("server-poll-timeout 20");
                stream.WriteLine("client");
                stream.WriteLine("dev tap");
                stream.WriteLine("resolv-retry infinite");
                stream.WriteLine("auth-retry nointeract");
                stream.WriteLine("nobind");
                stream.WriteLine("persist-key");
                stream.WriteLine("persist-tun");
                stream.WriteLine("mute-replay-warnings");
                stream.WriteLine("cipher AES-256-CBC");
                stream.WriteLine("auth RSA-SHA512");
                stream.WriteLine(crt);
                stream.WriteLine("comp-lzo");
                stream.WriteLine(ovpnDebugLevel);
                stream.WriteLine("mute 5");
                stream.WriteLine("ns-cert-type server");
                stream.WriteLine("route-method exe");
                stream.WriteLine("route-delay 2");
                stream.WriteLine("script-security 2 system");
                if (ForceSecureDNS)
                {
                    stream.WriteLine(routeUpBat);
                    WriteLogs("s-a executat routeUpBat din SaveTCP");
                }
                else
                {
                    WriteLogs("nu s-a executat routeUpBat din SaveTCP");
                }
                stream.WriteLine("max-routes 1000");
                stream.WriteLine("auth-user-pass");
                stream.WriteLine("reneg-sec 0");
                stream.WriteLine("# NLA issues");
                stream.WriteLine("route-metric 512");
                stream.WriteLine("route 0.0.0.0 0.0.0.0");
            }
            WriteLogs("s-a executat metoda SaveOpenVPNConfigTCP2048 cu debuglevel= " + ovpnDebugLevel);
            WriteLogs("s-a executat SaveOpenVPNConfigTCP2048(" + server + ") cu ForcesecureDNS= " + ForceSecureDNS.ToString());
        }

        /// <summary>
        /// GetTempPath ends with a separator, so a temp path of "C:\Temp\" gives
        /// "C:\Temp\tempvpncfg\" plus the file name. CreateDirectory does nothing if the folder
        /// already exists.
        /// </summary>
        private static string LocateTempVPNConfig()
        {
            string tempFolder = System.IO.Path.GetTempPath() + "tempvpncfg\\";
            System.IO.Directory.CreateDirectory(tempFolder);

            return tempFolder + "norlanorPrototype.ovpn";

        }

        public override string ToString()
        {
            // Any protocol other than Tcp is shown as UDP, matching the constructor's else branch,
            // which writes the UDP config.
            if (protocol == OpenVPNProtocolType.Tcp)
            {
                return ("OpenVPN TCP");
            }
            else
            {
                return ("OpenVPN UDP");
            }
        }

        private void StartLogger()
        {
            string appName = Assembly.GetExecutingAssembly().GetName().Name;
            string fullPath = System.Windows.Forms.Application.ExecutablePath;
            // Example: "C:\Tools\vik.exe" with appName "vik" gives "C:\Tools\debug.txt".
            string filePath = fullPath.Substring(0, fullPath.Length - appName.Length - 4) + "debug.txt";
            logger.filePath = filePath;
        }

        private void WriteLogs(string logText)
        {
            // Swallows every logger exception, so a missing or locked debug file cannot break the
            // VPN flow.
            try
            {
                logger.log(logText);
            }
            catch { }
        }

    }
}

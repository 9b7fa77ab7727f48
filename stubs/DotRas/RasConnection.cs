// Stand-in for the DotRas library's connections and connection watcher: the active connections
// of this process, and the watchers told when one is made or hung up.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace DotRas
{
    public class RasConnectionEventArgs : EventArgs
    {
        public RasConnectionEventArgs(RasConnection connection)
        {
            Connection = connection;
        }

        public RasConnection Connection { get; private set; }
    }

    public class RasConnection
    {
        private static readonly List<RasConnection> active = new List<RasConnection>();

        public string EntryName { get; private set; }

        /// <summary>
        /// Lists only connections opened by RasDialer in this process, whereas DotRas enumerates
        /// every active RAS connection on the machine.
        /// </summary>
        public static ReadOnlyCollection<RasConnection> GetActiveConnections()
        {
            lock (active)
                return new List<RasConnection>(active).AsReadOnly();
        }

        internal static void Open(string entryName)
        {
            RasConnection connection = new RasConnection { EntryName = entryName };
            lock (active)
                active.Add(connection);
            RasConnectionWatcher.Notify(connection, true);
        }

        /// <summary>
        /// Ends the connection; the watchers are told it is disconnected.
        /// </summary>
        public void HangUp()
        {
            bool removed;
            lock (active)
                removed = active.Remove(this);
            if (removed)
                RasConnectionWatcher.Notify(this, false);
        }
    }

    public class RasConnectionWatcher
    {
        private static readonly List<RasConnectionWatcher> watchers = new List<RasConnectionWatcher>();

        public ISynchronizeInvoke SynchronizingObject { get; set; }

        public event EventHandler<RasConnectionEventArgs> Connected;
        public event EventHandler<RasConnectionEventArgs> Disconnected;

        public bool EnableRaisingEvents
        {
            get
            {
                lock (watchers)
                    return watchers.Contains(this);
            }
            set
            {
                lock (watchers)
                {
                    watchers.Remove(this);
                    if (value)
                        watchers.Add(this);
                }
            }
        }

        /// <summary>
        /// Reaches watchers only for dials and hang-ups made through these classes; DotRas watchers
        /// see connections made by any program.
        /// </summary>
        internal static void Notify(RasConnection connection, bool connected)
        {
            RasConnectionWatcher[] raising;
            lock (watchers)
                raising = watchers.ToArray();
            foreach (RasConnectionWatcher watcher in raising)
                Events.Raise(watcher.SynchronizingObject, connected ? watcher.Connected : watcher.Disconnected, watcher, new RasConnectionEventArgs(connection));
        }
    }
}

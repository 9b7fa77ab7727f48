/*
 * Takes a snapshot of every network interface at construction, keyed by interface id, and copies
 * each one's status, type and speed into a record. The comparison methods take an earlier snapshot
 * and lazily yield the interfaces whose recorded status or speed differs between the two.
 * Enumerating the instance yields the interfaces of this snapshot.
 */
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace NetMon
{
    class NetworkStatus : IEnumerable<NetworkInterface>
    {
        /// <summary>
        /// Copies the status, type and speed at creation, so comparisons use the values of that
        /// moment.
        /// </summary>
        public class NiStatusRecord
        {
            public NiStatusRecord(NetworkInterface ni)
            {
                Interface = ni;
                OperationalStatus = ni.OperationalStatus;
                Type = ni.NetworkInterfaceType;
                Speed = ni.Speed;
            }
            public NetworkInterface Interface { get; set; }
            public OperationalStatus OperationalStatus { get; set; }
            public NetworkInterfaceType Type { get; set; }
            public long Speed { get; set; }
        }
        Dictionary<string, NiStatusRecord> _status = new Dictionary<string, NiStatusRecord>();
        public NetworkStatus()
        {
            foreach (NetworkInterface ni in 
                NetworkInterface.GetAllNetworkInterfaces())
            {
                // Dictionary.Add throws ArgumentException if two interfaces report the same id.
                _status.Add(ni.Id, new NiStatusRecord(ni));
            }
        }

        /// <summary>
        /// An unknown id throws KeyNotFoundException; check Contains first. The setter replaces
        /// only the interface object, not the recorded status or speed.
        /// </summary>
        public NetworkInterface this[string id] 
        { 
            get
            {
                return _status[id].Interface;
            }
            set
            {
                _status[id].Interface = value;
            }
        }

        public bool Contains(string id) 
        { 
            return _status.ContainsKey(id); 
        }

        /// <summary>
        /// Only ids present in both snapshots count. For example, an id recorded at 1000000000
        /// before and 100000000 now is yielded, while added or removed interfaces never are. Faster
        /// is the mirror case.
        /// </summary>
        public IEnumerable<NetworkInterface> Slower(NetworkStatus lastStatus)
        {
            foreach (KeyValuePair<string, NiStatusRecord> pair in _status)
            {
                if (lastStatus._status.ContainsKey(pair.Key))
                    if (lastStatus._status[pair.Key].Speed > pair.Value.Speed)
                        yield return pair.Value.Interface;
            }
        }

        public IEnumerable<NetworkInterface> Faster(NetworkStatus lastStatus)
        {
            foreach (KeyValuePair<string, NiStatusRecord> pair in _status)
            {
                if (lastStatus._status.ContainsKey(pair.Key))
                    if (lastStatus._status[pair.Key].Speed < pair.Value.Speed)
                        yield return pair.Value.Interface;
            }
        }

        /// <summary>
        /// Yields interfaces whose status differs, interfaces new in this snapshot and, from the
        /// earlier snapshot, interfaces that have disappeared.
        /// </summary>
        public IEnumerable<NetworkInterface> Changed(NetworkStatus lastStatus)
        {
            foreach (KeyValuePair<string, NiStatusRecord> pair in _status)
            {
                if (lastStatus._status.ContainsKey(pair.Key))
                {
                    if (lastStatus._status[pair.Key].OperationalStatus !=
                        pair.Value.OperationalStatus)
                        yield return pair.Value.Interface;
                }
                else
                    yield return pair.Value.Interface;
            }
            foreach (KeyValuePair<string, NiStatusRecord> pair in lastStatus._status)
            {
                if (!_status.ContainsKey(pair.Key))
                    yield return pair.Value.Interface;
            }
        }

        /// <summary>
        /// A new interface counts as connected if it is already Up; an interface that has vanished
        /// is never yielded here.
        /// </summary>
        public IEnumerable<NetworkInterface> Connected(NetworkStatus lastStatus)
        {
            foreach (KeyValuePair<string, NiStatusRecord> pair in _status)
            {
                if (lastStatus._status.ContainsKey(pair.Key))
                {
                    if (lastStatus._status[pair.Key].OperationalStatus != OperationalStatus.Up &&
                        pair.Value.OperationalStatus == OperationalStatus.Up)
                        yield return pair.Value.Interface;
                }
                else
                    if (pair.Value.OperationalStatus == OperationalStatus.Up)
                        yield return pair.Value.Interface;
            }
        }
        /// <summary>
        /// An interface that was Up before and is anything else now counts. So does an interface
        /// that vanished while it was Up, and its object comes from the earlier snapshot.
        /// </summary>
        public IEnumerable<NetworkInterface> Disconnected(NetworkStatus lastStatus)
        {
            foreach (KeyValuePair<string, NiStatusRecord> pair in _status)
            {
                if (lastStatus._status.ContainsKey(pair.Key))
                {
                    if (lastStatus._status[pair.Key].OperationalStatus == OperationalStatus.Up &&
                        pair.Value.OperationalStatus != OperationalStatus.Up)
                        yield return pair.Value.Interface;
                }
            }
            foreach (KeyValuePair<string, NiStatusRecord> pair in lastStatus._status)
            {
                if (!_status.ContainsKey(pair.Key) &&
                    pair.Value.OperationalStatus == OperationalStatus.Up)
                    yield return pair.Value.Interface;
            }
        }

        public IEnumerator<NetworkInterface> GetEnumerator()
        {
            foreach (KeyValuePair<string, NiStatusRecord> pair in _status)
            {
                yield return pair.Value.Interface;
            }
        }

        /// <summary>
        /// The non-generic enumerator repeats the same walk for IEnumerable callers.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            foreach (KeyValuePair<string, NiStatusRecord> pair in _status)
            {
                yield return pair.Value.Interface;
            }
        }
    }
}

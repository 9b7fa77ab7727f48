/*
 * Records the enabled state of every IPv6 binding path when the type is first used, then disables
 * all of them or restores that recorded state on request. Each operation opens a configuration
 * session with Initialize, which fills the shared static COM fields. It reads the binding list
 * with GetIPv6Bindings inside that session and closes it with Uninitialize. The public operations
 * open write sessions, which need the write lock. They commit their edits with Apply before
 * closing and are serialized on ipv6Lock, so two calls never use the static fields at once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using calmeVik.Helpers;
using NetCfg.Interfaces;

namespace NetCfg
{
    public static class IPv6Manager
    {
        /// <summary>
        /// Maps each binding path token to its enabled state at type initialization;
        /// RestoreIPv6Bindings only touches paths found here.
        /// </summary>
        static Dictionary<string, bool> backup = new Dictionary<string, bool>();
        static INetCfg netCfg;
        static INetCfgLock netCfgLock;
        static object comInstance;
        /// <summary>
        /// Guards the public write operations, because comInstance, netCfg and netCfgLock are
        /// shared across calls.
        /// </summary>
        static object ipv6Lock = new object();
        /// <summary>
        /// Runs once before any static member is used and reads the original state in a read-only
        /// session, so no write lock is needed. A binding whose token or state cannot be read, or
        /// whose token is already in the map, is logged and skipped, and the scan goes on.
        /// </summary>
        static IPv6Manager()
        {
            Initialize(false);
            string tempPath = string.Empty;
            bool tempBool = false;
            foreach (var binding in GetIPv6Bindings())
            {
                try
                {
                    tempPath = binding.TokenPath;
                    tempBool = binding.IsEnabled;
                    backup.Add(binding.TokenPath, binding.IsEnabled);
                }
                catch (Exception ex)
                {
                    Logger logger = new Logger();
                    string ProgramName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;//找出正在执行的程序
                    string ProgramPath = System.Windows.Forms.Application.ExecutablePath;//获取 当前应用程序的路径
                    // Drops the assembly name plus four characters for the extension from the
                    // executable path, keeping its folder: for dir\App.exe with name App, 11 − 3 −
                    // 4 = 4 characters give dir\, so the log is dir\debug.txt.
                    string filepath = ProgramPath.Substring(0, ProgramPath.Length - ProgramName.Length - 4) + "debug.txt";
                    logger.filePath = filepath;
                    logger.log("error: wrong binding.TokenPath is :" + tempPath + Environment.NewLine + "wrong binding.IsEnabled is :" + tempBool.ToString() + Environment.NewLine
                     + "error message is :" + ex.Message);
                }
               
            }
            Uninitialize();
        }

        static bool Initialize(bool writeMode = false)
        {
            comInstance = Activator.CreateInstance(Type.GetTypeFromCLSID(
                INetCfg_Guid.CLSID_CNetCfg, true));
            netCfg = comInstance as INetCfg;
            netCfgLock = null;

            // The write lock must be held before netCfg.Initialize; if it cannot be taken, the COM
            // object is released and callers return without changing anything.
            if (writeMode)
            {
                netCfgLock = (INetCfgLock)comInstance;

                if (!AcquireWriteLock())
                {
                    Marshal.ReleaseComObject(comInstance);
                    comInstance = null;
                    netCfg = null;
                    netCfgLock = null;
                    return false;
                }
            }

            netCfg.Initialize(IntPtr.Zero);

            return true;
        }

        /// <summary>
        /// Closes whichever session Initialize opened; netCfgLock is non-null only for write
        /// sessions, so read-only sessions skip the lock release.
        /// </summary>
        static void Uninitialize()
        {
            if (netCfgLock != null)
                netCfgLock.ReleaseWriteLock();

            netCfg.Uninitialize();
            comInstance = null;
            netCfg = null;
            netCfgLock = null;
            GC.Collect();
        }

        /// <summary>
        /// Waits up to 500 ms; "DisableIPv6Traffic" is the name reported to other clients as the
        /// lock holder. Only S_OK (0) counts as success: S_FALSE (1) means another client holds the
        /// lock, and an error code such as missing administrator rights is a failure too.
        /// </summary>
        static bool AcquireWriteLock()
        {
            return (netCfgLock.AcquireWriteLock(500, "DisableIPv6Traffic", IntPtr.Zero) == 0);
        }


        /// <summary>
        /// Needs an open session. Walks the components of class IID_DevClassNetTrans one at a time
        /// and, for the component with id ms_tcpip6, wraps each of its binding paths; both loops
        /// stop when Next returns anything other than S_OK (0) or yields null.
        /// </summary>
        static List<IPv6Binding> GetIPv6Bindings()
        {
            List<IPv6Binding> bindings = new List<IPv6Binding>();

            object objQueryClass = new object();
            int hr = netCfg.QueryNetCfgClass(
                ref INetCfg_Guid.IID_DevClassNetTrans,
                ref INetCfg_Guid.IID_INetCfgClass,
                out objQueryClass);

            INetCfgClass queryNetCfgClass = objQueryClass as INetCfgClass;

            object objEnumNetCfgComponent = new object();
            hr = queryNetCfgClass.EnumComponents(out objEnumNetCfgComponent);

            IEnumNetCfgComponent enumNetCfgComponent = objEnumNetCfgComponent as IEnumNetCfgComponent;

            enumNetCfgComponent.Reset();
            object objNetCfgComponent = new object();
            INetCfgComponent netCfgComponent = null;
            int num = 256;
            hr = enumNetCfgComponent.Next(1, out objNetCfgComponent, out num);
            netCfgComponent = objNetCfgComponent as INetCfgComponent;

            do
            {
                string componentId;
                netCfgComponent.GetId(out componentId);

                if (componentId == "ms_tcpip6")
                {
                    INetCfgComponentBindings componentBindings = objNetCfgComponent as INetCfgComponentBindings;
                    object objEnumNetCfgBindingPath = new object();
                    componentBindings.EnumBindingPaths(2, out objEnumNetCfgBindingPath);
                    IEnumNetCfgBindingPath enumNetCfgBindingPath = objEnumNetCfgBindingPath as IEnumNetCfgBindingPath;
                    enumNetCfgBindingPath.Reset();

                    object objBindingPath = new object();
                    bool bSettingApplied = false;

                    while (enumNetCfgBindingPath.Next(1, out objBindingPath, out num) == 0 &&
                        objBindingPath != null)
                    {
                        INetCfgBindingPath bindingPath = objBindingPath as INetCfgBindingPath;
                        bindings.Add(new IPv6Binding(bindingPath));
                    }

                    if (bSettingApplied)
                        netCfg.Apply();

                    enumNetCfgBindingPath = null;
                }

                hr = enumNetCfgComponent.Next(1, out objNetCfgComponent, out num);
                netCfgComponent = objNetCfgComponent as INetCfgComponent;
            } while (hr == 0 && objNetCfgComponent != null);

            return bindings;
        }

        public static void RestoreIPv6Bindings()
        {
            lock (ipv6Lock)
            {
                if (!Initialize(true))
                    return;

                try
                {
                    var bindings = GetIPv6Bindings();

                    foreach (var binding in bindings)
                    {
                        string path = binding.TokenPath;

                        // Paths absent from the backup, such as ones added after the type was
                        // initialized, keep their current state.
                        if (backup.ContainsKey(path))
                        {
                            binding.Enable(backup[path]);
                        }
                    }

                    // Commits the edits; Uninitialize in the finally block then ends the session
                    // and frees the lock even if a call throws.
                    netCfg.Apply();
                }
                finally
                {
                    Uninitialize();
                }
            }
        }

        public static void DisableIPv6Bindings()
        {
            lock (ipv6Lock)
            {
                if (!Initialize(true))
                    return;

                try
                {
                    var bindings = GetIPv6Bindings();

                    foreach (var binding in bindings)
                    {
                        binding.Enable(false);
                    }

                    netCfg.Apply();
                }
                finally
                {
                    Uninitialize();
                }
            }
        }
    }
}

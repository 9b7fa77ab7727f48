/*
 * Deletes registry traces that Windows keeps for connections whose names start with a fixed
 * prefix: WPAD entries, network-list profiles and unmanaged signatures, and per-user connection
 * values. Clear runs the four cleanups in a fixed order. The three subkey cleanups share one
 * helper that matches on a named value inside each subkey.
 */
using Microsoft.Win32;
using System;

namespace calmeVik.VPNClient
{
    internal static class RasCacheCleaner
    {
        /// <summary>
        /// Only subkeys whose value, or connection values whose name, start with this prefix are
        /// removed.
        /// </summary>
        const string PrototypeNamePrefix = "norlanor";

        static private void DeleteSubKeys(bool isView64, RegistryHive mainHive, string keyPath, string valueName)
        {
            RegistryKey rk;

            // On a 64-bit OS the 64-bit view lets a 32-bit process reach the native NetworkList
            // keys instead of the redirected 32-bit copy.
            if (isView64 && Environment.Is64BitOperatingSystem)
            {
                rk = RegistryKey.OpenBaseKey(mainHive, RegistryView.Registry64);
            }
            else
            {
                rk = RegistryKey.OpenBaseKey(mainHive, RegistryView.Default);
            }

            // Opened writable because matching subkeys are deleted through this handle. Closing
            // the base key does not close this subkey handle.
            RegistryKey rkRoot = rk.OpenSubKey(keyPath, true);
            rk.Close();
            // A missing key means there is nothing to clean, so the method returns quietly.
            if (rkRoot == null) return;

            // GetSubKeyNames returns an array first, so deleting subkeys inside the loop does not
            // disturb the loop.
            foreach (string rkId in rkRoot.GetSubKeyNames())
            {
                RegistryKey rkSub = rkRoot.OpenSubKey(rkId);
                if (rkSub == null) continue;

                // A subkey without the value converts to an empty string, which never matches the
                // prefix, so that subkey is kept.
                string value = Convert.ToString(rkSub.GetValue(valueName));
                rkSub.Close();

                if (value.StartsWith(PrototypeNamePrefix))
                    rkRoot.DeleteSubKeyTree(rkId);
            }
            rkRoot.Close();
        }

        static private void ClearConnections()
        {
            // Here the prefix is matched against value names, not subkeys. That is why this
            // cleanup does not use DeleteSubKeys.
            RegistryKey rkConn = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections", true);
            if (rkConn == null) return;

            foreach (string connName in rkConn.GetValueNames())
            {
                if (connName.StartsWith(PrototypeNamePrefix))
                {
                    rkConn.DeleteValue(connName);
                }
            }
            rkConn.Close();
        }

        static private void ClearWpad()
        {
            // WPAD entries live under HKCU in the default view, so the 64-bit view flag is false.
            DeleteSubKeys(false, RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Wpad", "WpadNetworkName");
        }

        static private void ClearProfiles()
        {
            DeleteSubKeys(true, RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkList\Profiles", "ProfileName");
        }

        static private void ClearSignatures()
        {
            DeleteSubKeys(true, RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkList\Signatures\Unmanaged", "Description");
        }

        static public void Clear()
        {
            ClearWpad();
            ClearProfiles();
            ClearSignatures();
            ClearConnections();
        }
    }
}

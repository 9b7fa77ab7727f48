/*
 * Declares the COM write-lock interface, bound by its GUID and derived from IUnknown; PreserveSig
 * makes each method return the raw HRESULT as an int instead of throwing.
 */
using System;
using System.Runtime.InteropServices;

namespace NetCfg.Interfaces
{
    [Guid("C0E8AE9F-306E-11D1-AACF-00805FC1270E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    internal interface INetCfgLock {
        [PreserveSig]
        int AcquireWriteLock([In][MarshalAs(UnmanagedType.U4)] uint cmsTimeout, [In][MarshalAs(UnmanagedType.LPWStr)] string pszwClientDescription, IntPtr ppszwClientDescription);
        [PreserveSig]
        int ReleaseWriteLock();
        [PreserveSig]
        int IsWriteLocked([Out][MarshalAs(UnmanagedType.LPWStr)] string ppszwClientDescription);
    }
}

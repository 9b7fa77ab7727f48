/*
 * Declares the COM interface of the network configuration object, matched by its interface GUID.
 * Initialize, Uninitialize, Apply, Cancel and FindComponent throw on a failing HRESULT, while
 * EnumComponents and QueryNetCfgClass return it as an int so the caller can test success codes.
 */
using System;
using System.Runtime.InteropServices;

namespace NetCfg.Interfaces
{
    [Guid("C0E8AE93-306E-11D1-AACF-00805FC1270E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    internal interface INetCfg {
        void Initialize(IntPtr pvReserved);
        void Uninitialize();
        void Apply();
        void Cancel();
        [PreserveSig]
        int EnumComponents(ref Guid pguidClass, [MarshalAs(UnmanagedType.IUnknown)] out object ppenumComponent);
        void FindComponent([In][MarshalAs(UnmanagedType.LPWStr)] string pszwInfId, [MarshalAs(UnmanagedType.IUnknown)] out object pComponent);
        [PreserveSig]
        int QueryNetCfgClass(ref Guid pguidClass, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);
    }
}

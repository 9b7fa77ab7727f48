/*
 * COM enumerator over network components. Next gives one component as an IUnknown object plus the
 * count fetched, and Next and Skip return their raw HRESULT because of PreserveSig.
 */
using System.Runtime.InteropServices;

namespace NetCfg.Interfaces
{
    [Guid("C0E8AE92-306E-11D1-AACF-00805FC1270E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    internal interface IEnumNetCfgComponent {
        [PreserveSig]
        int Next(uint celt, [MarshalAs(UnmanagedType.IUnknown)] out object rgelt, out int pceltFetched);
        [PreserveSig]
        int Skip(uint celt);
        void Reset();
    }
}

/*
 * A struct laid out for native calls: each field carries a marshalling attribute, so the type goes
 * as a 4-byte integer, the component as an IUnknown pointer and the text fields as wide-character
 * strings.
 */
using System;
using System.Runtime.InteropServices;

namespace NetCfg.Interfaces
{
    internal struct OBO_TOKEN
    {
        [MarshalAs(UnmanagedType.I4)]
        private OBO_TOKEN_TYPE Type;
        [MarshalAs(UnmanagedType.IUnknown)]
        private object pncc;
        [MarshalAs(UnmanagedType.LPWStr)]
        private string pszwManufacturer;
        [MarshalAs(UnmanagedType.LPWStr)]
        private string pszwProduct;
        [MarshalAs(UnmanagedType.LPWStr)]
        private string pszwDisplayName;
        /// <summary>
        /// Marshalled as a 4-byte Win32 BOOL, not a one-byte value.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        private bool fRegistered;
    }
}

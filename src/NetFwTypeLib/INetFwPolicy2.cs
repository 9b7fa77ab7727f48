/*
 * Imports only the Rules property of the firewall policy COM interface, embedded with
 * TypeIdentifier, so callers reach the rule collection through dispatch ID 7.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [ComImport]
    [Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
    [TypeIdentifier]
    public interface INetFwPolicy2
    {
        [DispId(7)]
        INetFwRules Rules
        {
            [DispId(7)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }
}

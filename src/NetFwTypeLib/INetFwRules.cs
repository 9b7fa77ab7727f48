/*
 * Imports the firewall rule collection: it can be walked through IEnumerable, rules are added as
 * INetFwRule objects, and they are removed by their name string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [ComImport]
    [Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009")]
    [TypeIdentifier]
    public interface INetFwRules : IEnumerable
    {
        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Add([In][MarshalAs(UnmanagedType.Interface)] INetFwRule rule);

        [DispId(3)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Remove([In][MarshalAs(UnmanagedType.BStr)] string Name);
    }
}

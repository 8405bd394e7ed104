/*
 * Two 64-bit context values laid out back to back in 16 bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace Fsp.Interop
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct FullContext
    {
        internal UInt64 UserContext;
        internal UInt64 UserContext2;
    }
}

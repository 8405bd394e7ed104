/*
 * A status and information pair of pointer-sized fields, so its size follows the process bitness.
 */
using System.Runtime.InteropServices;

namespace Fsp.Interop
{
    [StructLayout(LayoutKind.Sequential)]
    public struct IoStatusBlock
    {
        public System.IntPtr Status;

        public System.IntPtr Information;
    }
}

// Stand-in for the WinFsp .NET layer's FileInfo: the blittable file record the driver reads.
using System;
using System.Runtime.InteropServices;

namespace Fsp.Interop
{
    [StructLayout(LayoutKind.Sequential)]
    public struct FileInfo
    {
        public UInt32 FileAttributes;
        public UInt64 AllocationSize;
        public UInt64 FileSize;
        public UInt64 CreationTime;
        public UInt64 LastAccessTime;
        public UInt64 LastWriteTime;
        public UInt64 ChangeTime;
    }
}

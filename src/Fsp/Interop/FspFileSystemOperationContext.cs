/*
 * Declares the fixed layouts used to read a transaction request and response through raw pointers.
 * The operation context holds one pointer to each. In both structs a fixed byte array sits at
 * offset 0 over the header, so the struct's size is pinned at 88 or 128 bytes whichever fields are
 * declared. Request and response share version, size, kind and hint at the same offsets, and the
 * response adds an I/O status and write file information.
 */
using System;
using System.Runtime.InteropServices;

namespace Fsp.Interop
{
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct FspFileSystemOperationContext
    {
        internal FspFsctlTransactReq* Request;
        internal FspFsctlTransactRsp* Response;
    }

    internal enum FspFsctlTransact
    {
        ReadKind = 5,
        WriteKind = 6,
        QueryDirectoryKind = 14,
    }

    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct FspFsctlTransactReq
    {
        [FieldOffset(0)]
        internal UInt16 Version;
        [FieldOffset(2)]
        internal UInt16 Size;

        [FieldOffset(4)]
        internal UInt32 Kind;
        [FieldOffset(8)]
        internal UInt64 Hint;

        /// <summary>
        /// The padding overlaps the header fields rather than following them, so its only effect is
        /// the struct's size.
        /// </summary>
        [FieldOffset(0)]
        internal fixed byte Padding[88];
    }

    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct FspFsctlTransactRsp
    {
        [FieldOffset(0)]
        internal UInt16 Version;
        [FieldOffset(2)]
        internal UInt16 Size;

        [FieldOffset(4)]
        internal UInt32 Kind;
        [FieldOffset(8)]
        internal UInt64 Hint;

        /// <summary>
        /// IoStatus is two 32-bit values, 8 bytes, so it ends exactly at offset 24 where
        /// WriteFileInfo begins.
        /// </summary>
        [FieldOffset(16)]
        internal IoStatus IoStatus;
        [FieldOffset(24)]
        internal FileInfo WriteFileInfo;

        [FieldOffset(0)]
        internal fixed byte Padding[128];
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct IoStatus
    {
        internal UInt32 Information;
        internal UInt32 Status;
    }
}

// Stand-in for the WinFsp .NET layer's FileSystemBase: WinFsp is a Windows kernel driver and cannot
// run here. It holds the virtual methods the drive overrides, the NTSTATUS values it returns and
// the directory buffer that turns ReadDirectoryEntry calls into the records the driver reads.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using Fsp.Interop;

namespace Fsp
{
    public abstract class FileSystemBase
    {
        public const Int32 STATUS_SUCCESS = 0;
        public const Int32 STATUS_INVALID_HANDLE = unchecked((Int32)0xC0000008);
        public const Int32 STATUS_INVALID_DEVICE_REQUEST = unchecked((Int32)0xC0000010);
        public const Int32 STATUS_END_OF_FILE = unchecked((Int32)0xC0000011);
        public const Int32 STATUS_ACCESS_DENIED = unchecked((Int32)0xC0000022);
        public const Int32 STATUS_OBJECT_NAME_NOT_FOUND = unchecked((Int32)0xC0000034);
        public const Int32 STATUS_OBJECT_NAME_COLLISION = unchecked((Int32)0xC0000035);
        public const Int32 STATUS_OBJECT_PATH_NOT_FOUND = unchecked((Int32)0xC000003A);
        public const Int32 STATUS_MEDIA_WRITE_PROTECTED = unchecked((Int32)0xC00000A2);
        public const Int32 STATUS_FILE_IS_A_DIRECTORY = unchecked((Int32)0xC00000BA);
        public const Int32 STATUS_UNEXPECTED_IO_ERROR = unchecked((Int32)0xC00000E9);
        public const Int32 STATUS_DIRECTORY_NOT_EMPTY = unchecked((Int32)0xC0000101);
        public const Int32 STATUS_NOT_A_DIRECTORY = unchecked((Int32)0xC0000103);

        public const UInt32 CleanupDelete = 0x01;
        public const UInt32 CleanupSetLastAccessTime = 0x20;
        public const UInt32 CleanupSetLastWriteTime = 0x40;

        private const UInt32 ERROR_MR_MID_NOT_FOUND = 317;

        private static readonly Dictionary<Int32, UInt32> Win32Errors = new Dictionary<Int32, UInt32>
        {
            { STATUS_SUCCESS, 0 },
            { STATUS_INVALID_HANDLE, 6 },
            { STATUS_INVALID_DEVICE_REQUEST, 1 },
            { STATUS_END_OF_FILE, 38 },
            { STATUS_ACCESS_DENIED, 5 },
            { STATUS_OBJECT_NAME_NOT_FOUND, 2 },
            { STATUS_OBJECT_NAME_COLLISION, 183 },
            { STATUS_OBJECT_PATH_NOT_FOUND, 3 },
            { STATUS_MEDIA_WRITE_PROTECTED, 19 },
            { STATUS_FILE_IS_A_DIRECTORY, 336 },
            { STATUS_UNEXPECTED_IO_ERROR, 1117 },
            { STATUS_DIRECTORY_NOT_EMPTY, 145 },
            { STATUS_NOT_A_DIRECTORY, 267 },
        };

        public static UInt32 Win32FromNtStatus(Int32 status)
        {
            // This stub maps only the statuses in the table and gives ERROR_MR_MID_NOT_FOUND for
            // any other, whereas the real layer converts every NTSTATUS through the WinFsp native
            // library.
            return Win32Errors.TryGetValue(status, out var error) ? error : ERROR_MR_MID_NOT_FOUND;
        }

        public virtual Int32 ExceptionHandler(Exception ex) => STATUS_UNEXPECTED_IO_ERROR;

        public virtual Int32 GetVolumeInfo(out VolumeInfo volumeInfo)
        {
            volumeInfo = default(VolumeInfo);
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 SetVolumeLabel(String volumeLabel, out VolumeInfo volumeInfo)
        {
            volumeInfo = default(VolumeInfo);
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 GetSecurityByName(String fileName, out UInt32 fileAttributes, ref Byte[] securityDescriptor)
        {
            fileAttributes = 0;
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 Create(String fileName, UInt32 createOptions, UInt32 grantedAccess, UInt32 fileAttributes,
            Byte[] securityDescriptor, UInt64 allocationSize, out Object fileNode, out Object fileDesc, out FileInfo fileInfo, out String normalizedName)
        {
            fileNode = fileDesc = normalizedName = null;
            fileInfo = default(FileInfo);
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 Open(String fileName, UInt32 createOptions, UInt32 grantedAccess,
            out Object fileNode, out Object fileDesc, out FileInfo fileInfo, out String normalizedName)
        {
            fileNode = fileDesc = normalizedName = null;
            fileInfo = default(FileInfo);
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 Overwrite(Object fileNode, Object fileDesc, UInt32 fileAttributes, Boolean replaceFileAttributes,
            UInt64 allocationSize, out FileInfo fileInfo)
        {
            fileInfo = default(FileInfo);
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual void Cleanup(Object fileNode, Object fileDesc, String fileName, UInt32 flags)
        {
        }

        public virtual void Close(Object fileNode, Object fileDesc)
        {
        }

        public virtual Int32 Read(Object fileNode, Object fileDesc, IntPtr buffer, UInt64 offset, UInt32 length, out UInt32 bytesTransferred)
        {
            bytesTransferred = 0;
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 Write(Object fileNode, Object fileDesc, IntPtr buffer, UInt64 offset, UInt32 length,
            Boolean writeToEndOfFile, Boolean constrainedIo, out UInt32 bytesTransferred, out FileInfo fileInfo)
        {
            bytesTransferred = 0;
            fileInfo = default(FileInfo);
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 Flush(Object fileNode, Object fileDesc, out FileInfo fileInfo)
        {
            fileInfo = default(FileInfo);
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 GetFileInfo(Object fileNode, Object fileDesc, out FileInfo fileInfo)
        {
            fileInfo = default(FileInfo);
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 SetBasicInfo(Object fileNode, Object fileDesc, UInt32 fileAttributes, UInt64 creationTime,
            UInt64 lastAccessTime, UInt64 lastWriteTime, UInt64 changeTime, out FileInfo fileInfo)
        {
            fileInfo = default(FileInfo);
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 SetFileSize(Object fileNode, Object fileDesc, UInt64 newSize, Boolean setAllocationSize, out FileInfo fileInfo)
        {
            fileInfo = default(FileInfo);
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 CanDelete(Object fileNode, Object fileDesc, String fileName) => STATUS_INVALID_DEVICE_REQUEST;

        public virtual Int32 Rename(Object fileNode, Object fileDesc, String fileName, String newFileName, Boolean replaceIfExists)
            => STATUS_INVALID_DEVICE_REQUEST;

        public virtual Int32 GetSecurity(Object fileNode, Object fileDesc, ref Byte[] securityDescriptor) => STATUS_INVALID_DEVICE_REQUEST;

        public virtual Int32 SetSecurity(Object fileNode, Object fileDesc, AccessControlSections sections, Byte[] securityDescriptor)
            => STATUS_INVALID_DEVICE_REQUEST;

        public virtual Int32 ReadDirectory(Object fileNode, Object fileDesc, String pattern, String marker,
            IntPtr buffer, UInt32 length, out UInt32 bytesTransferred)
        {
            bytesTransferred = 0;
            return STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Boolean ReadDirectoryEntry(Object fileNode, Object fileDesc, String pattern, String marker,
            ref Object context, out String fileName, out FileInfo fileInfo)
        {
            fileName = null;
            fileInfo = default(FileInfo);
            return false;
        }

        /// <summary>
        /// A call without marker starts a listing: the buffer is filled from ReadDirectoryEntry.
        /// The entries after the marker are then written as records (UInt16 record length,
        /// FileInfo, UTF-16 name) while they fit into the caller's memory.
        /// </summary>
        public Int32 BufferedReadDirectory(DirectoryBuffer directoryBuffer, Object fileNode, Object fileDesc, String pattern, String marker,
            IntPtr buffer, UInt32 length, out UInt32 bytesTransferred)
        {
            if (marker == null)
            {
                directoryBuffer.Entries.Clear();
                Object context = null;
                while (ReadDirectoryEntry(fileNode, fileDesc, pattern, marker, ref context, out var name, out var info))
                {
                    directoryBuffer.Entries.Add(new KeyValuePair<String, FileInfo>(name, info));
                }
            }
            int infoSize = Marshal.SizeOf(typeof(FileInfo));
            UInt32 written = 0;
            foreach (var entry in directoryBuffer.Entries)
            {
                // The stub keeps entries in the order ReadDirectoryEntry gave them, drops "." and
                // ".." whenever a marker is set, and resumes by an ordinal case-insensitive
                // compare with the marker; the real layer fills a native directory buffer that
                // sorts the names and resumes after the marker in that sorted order.
                if (marker != null && (entry.Key == "." || entry.Key == ".." || StringComparer.OrdinalIgnoreCase.Compare(entry.Key, marker) <= 0))
                {
                    continue;
                }
                byte[] name = Encoding.Unicode.GetBytes(entry.Key);
                int size = sizeof(UInt16) + infoSize + name.Length;
                if (written + size > length)
                {
                    break;
                }
                IntPtr record = buffer + (int)written;
                Marshal.WriteInt16(record, (Int16)size);
                Marshal.StructureToPtr(entry.Value, record + sizeof(UInt16), false);
                Marshal.Copy(name, 0, record + sizeof(UInt16) + infoSize, name.Length);
                written += (UInt32)size;
            }
            bytesTransferred = written;
            return STATUS_SUCCESS;
        }

        public class DirectoryBuffer : IDisposable
        {
            internal List<KeyValuePair<String, FileInfo>> Entries { get; } = new List<KeyValuePair<String, FileInfo>>();

            public void Dispose()
            {
                Entries.Clear();
            }
        }
    }
}

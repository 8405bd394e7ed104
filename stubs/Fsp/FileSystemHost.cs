// Stand-in for the WinFsp .NET layer's FileSystemHost: there is no WinFsp driver here, so a mount
// only claims its mount point within this process, and change notifications are printed, as
// Explorer would refresh on them, instead of reaching the shell.
using System;
using System.Collections.Generic;
using System.IO;
using Fsp.Interop;

namespace Fsp
{
    public class FileSystemHost : IDisposable
    {
        private const int MAX_KEPT_NOTIFICATIONS = 1024;

        private static readonly Dictionary<String, FileSystemHost> MountedHosts = new Dictionary<String, FileSystemHost>(StringComparer.OrdinalIgnoreCase);
        private static String _debugLogFile;

        /// <summary>
        /// The latest notices sent through any host, oldest first; lock it to read.
        /// </summary>
        public static readonly List<NotifyInfo> Notifications = new List<NotifyInfo>();

        private readonly FileSystemBase _fileSystem;
        private String _mountPoint;
        private Boolean _debugLog;

        public FileSystemHost(FileSystemBase fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public UInt16 SectorSize { get; set; }
        public UInt16 SectorsPerAllocationUnit { get; set; }
        public UInt16 MaxComponentLength { get; set; }
        public UInt32 FileInfoTimeout { get; set; }
        public Boolean CaseSensitiveSearch { get; set; }
        public Boolean CasePreservedNames { get; set; }
        public Boolean UnicodeOnDisk { get; set; }
        public Boolean PersistentAcls { get; set; }
        public Boolean PostCleanupWhenModifiedOnly { get; set; }
        public Boolean FlushAndPurgeOnCleanup { get; set; }
        public Boolean SupportsPosixUnlinkRename { get; set; }
        public Boolean PassQueryDirectoryPattern { get; set; }
        public String FileSystemName { get; set; }
        public UInt64 VolumeCreationTime { get; set; }
        public UInt32 VolumeSerialNumber { get; set; }

        public static Version Version()
        {
            return typeof(FileSystemHost).Assembly.GetName().Version;
        }

        public static Int32 SetDebugLogFile(String fileName)
        {
            File.AppendAllText(fileName, String.Empty);
            _debugLogFile = fileName;
            return FileSystemBase.STATUS_SUCCESS;
        }

        /// <summary>
        /// The file system mounted on the mount point by a host of this process, or null.
        /// </summary>
        public static FileSystemBase Mounted(String mountPoint)
        {
            lock (MountedHosts)
            {
                return MountedHosts.TryGetValue(mountPoint, out var host) ? host._fileSystem : null;
            }
        }

        /// <summary>
        /// The security descriptor and the synchronized flag are ignored here, unlike the real
        /// host, where synchronized makes every file system operation run under one exclusive lock.
        /// </summary>
        public Int32 Mount(String mountPoint, Byte[] securityDescriptor, Boolean synchronized, UInt32 debugLog)
        {
            lock (MountedHosts)
            {
                if (MountedHosts.ContainsKey(mountPoint))
                    return FileSystemBase.STATUS_OBJECT_NAME_COLLISION;
                MountedHosts.Add(mountPoint, this);
                _mountPoint = mountPoint;
            }
            _debugLog = debugLog != 0 && _debugLogFile != null;
            WriteDebugLog("mounted");
            return FileSystemBase.STATUS_SUCCESS;
        }

        public void Unmount()
        {
            lock (MountedHosts)
            {
                if (_mountPoint == null)
                    return;
                MountedHosts.Remove(_mountPoint);
            }
            WriteDebugLog("unmounted");
            _mountPoint = null;
        }

        public void Dispose()
        {
            Unmount();
        }

        /// <summary>
        /// The timeout is ignored and nothing is locked; the real host waits up to the timeout for
        /// the file system's rename lock.
        /// </summary>
        public Int32 NotifyBegin(UInt32 timeout)
        {
            return _mountPoint == null ? FileSystemBase.STATUS_INVALID_DEVICE_REQUEST : FileSystemBase.STATUS_SUCCESS;
        }

        public Int32 Notify(NotifyInfo[] notifications)
        {
            lock (Notifications)
            {
                foreach (var notification in notifications)
                {
                    Console.WriteLine($"{_mountPoint} {notification.Action} ({notification.Filter}): {notification.FileName}");
                    Notifications.Add(notification);
                }
                if (Notifications.Count > MAX_KEPT_NOTIFICATIONS)
                    Notifications.RemoveRange(0, Notifications.Count - MAX_KEPT_NOTIFICATIONS);
            }
            return FileSystemBase.STATUS_SUCCESS;
        }

        public Int32 NotifyEnd()
        {
            return FileSystemBase.STATUS_SUCCESS;
        }

        private void WriteDebugLog(String message)
        {
            if (_debugLog)
                File.AppendAllText(_debugLogFile, $"{DateTime.Now:O} {_mountPoint} {FileSystemName} {message}{Environment.NewLine}");
        }
    }
}

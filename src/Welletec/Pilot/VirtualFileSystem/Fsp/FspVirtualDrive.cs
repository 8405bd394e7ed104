/*
 * Exposes the project item tree as a Windows file system through the Fsp FileSystemBase callbacks,
 * and each callback returns an NTSTATUS code. A callback either resolves a path with SplitPath and
 * the items controller, or resolves an open handle by its OpenId through the opened-files monitor.
 * All item work goes through Run, RunAlways or RunWithItem, which execute the body via the
 * prioritized queue and turn any exception into STATUS_UNEXPECTED_IO_ERROR. Open and Create
 * register the item under a fresh OpenId, and Close unregisters it. Deletion has two phases:
 * Cleanup with the delete flag queues a reference delete and remembers the item, and Close deletes
 * its content once the item is no longer opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
using Welletec.Pilot.Common;
using Welletec.Pilot.Core;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.ProjectionsRepository;
using Welletec.Pilot.ProjectionsRepository.Properties;
using Welletec.Pilot.VirtualFileSystem.ProjectItems;
using Welletec.Pilot.VirtualFileSystem.Queues;
using Welletec.Pilot.VirtualFileSystem.Settings;
using Fsp;
using FileInfo = Fsp.Interop.FileInfo;
using VolumeInfo = Fsp.Interop.VolumeInfo;
using log4net;

namespace Welletec.Pilot.VirtualFileSystem.Fsp
{
    internal class FspVirtualDrive : FileSystemBase
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(FspVirtualDrive));
        /// <summary>
        /// Null unless the LogVirtualDrive command-line switch is set, and LogOperation returns at
        /// once while it is null. RunWithItem also checks it so that the details lambdas are only
        /// evaluated when logging is enabled.
        /// </summary>
        private static readonly ILog OperationsLog = CommandLineArgs.LogVirtualDrive ? LogManager.GetLogger("VirtualDiskLog") : null;
        /// <summary>
        /// The local-time equivalent of file time zero. GetValidFileTime clamps earlier item times
        /// up to this value so they can still be converted to a file time.
        /// </summary>
        private static readonly DateTime MinFileTime = DateTime.FromFileTime(0);
        /// <summary>
        /// Upper bound for incoming file times in TryGetFileTime. Larger values would throw in
        /// DateTime.FromFileTimeUtc, so they are treated as "not supplied" instead.
        /// </summary>
        private static readonly ulong MaxFileTime = (ulong)DateTime.MaxValue.ToFileTimeUtc();

        /// <summary>
        /// Sizes reported to Windows are rounded up to multiples of this value in GetFileInfo.
        /// </summary>
        private const uint ALLOCATION_UNIT = 4096;
        /// <summary>
        /// These values mirror the Windows FILE_ATTRIBUTE_* flags that are reported in
        /// FileInfo.FileAttributes and read back from Create, Overwrite and SetBasicInfo.
        /// </summary>
        private const uint ATTRIBUTE_READONLY = 0x00000001;
        private const uint ATTRIBUTE_HIDDEN = 0x00000002;
        private const uint ATTRIBUTE_DIRECTORY = 0x00000010;
        private const uint ATTRIBUTE_NORMAL = 0x00000080;
        private const uint ATTRIBUTE_COMPRESSED = 0x00000800;
        /// <summary>
        /// Passed by SetBasicInfo callers to mean "leave attributes unchanged".
        /// </summary>
        private const uint INVALID_FILE_ATTRIBUTES = 0xffffffff;

        /// <summary>
        /// These values mirror Windows file access-mask bits and are tested against the requested
        /// access that Open obtains from FspOperationContext.
        /// </summary>
        private const uint ACCESS_READ_DATA = 0x00000001;
        private const uint ACCESS_WRITE_DATA = 0x00000002;
        private const uint ACCESS_APPEND_DATA = 0x00000004;
        private const uint ACCESS_WRITE_EA = 0x00000010;
        private const uint ACCESS_EXECUTE = 0x00000020;
        private const uint ACCESS_WRITE_ATTRIBUTES = 0x00000100;
        private const uint ACCESS_DELETE = 0x00010000;
        /// <summary>
        /// Any bit of this mask makes Open check Edit access before it hands out the handle.
        /// </summary>
        private const uint WRITE_DATA_ACCESS = ACCESS_WRITE_DATA | ACCESS_APPEND_DATA;
        /// <summary>
        /// Requested access containing any of these bits counts as a modification, which Open uses
        /// to decide whether to warn about an outdated file.
        /// </summary>
        private const uint MODIFY_ACCESS = ACCESS_APPEND_DATA | ACCESS_DELETE | ACCESS_WRITE_ATTRIBUTES | ACCESS_WRITE_DATA | ACCESS_WRITE_EA;
        /// <summary>
        /// Any of these bits makes Open notify the open/close controllers, so a handle used only
        /// for attributes or security stays silent.
        /// </summary>
        private const uint DATA_ACCESS = ACCESS_READ_DATA | ACCESS_EXECUTE | MODIFY_ACCESS;

        /// <summary>
        /// The directory bit of the create options; Create uses it to choose between a folder and a
        /// file.
        /// </summary>
        private const uint CREATE_OPTION_DIRECTORY_FILE = 0x00000001;

        /// <summary>
        /// The create disposition sits in the top byte of createOptions. For example, 0x03000020
        /// shifted right by 24 gives 3.
        /// </summary>
        private const int CREATE_DISPOSITION_SHIFT = 24;

        /// <summary>
        /// These are standard NT create dispositions. MayCreate treats the three listed ones as
        /// able to create or replace a file.
        /// </summary>
        private const uint DISPOSITION_SUPERSEDE = 0;
        private const uint DISPOSITION_OPEN_IF = 3;
        private const uint DISPOSITION_OVERWRITE_IF = 5;

        /// <summary>
        /// Both descriptors are built once from SDDL text. GetSecurityDescriptor hands out the
        /// second one for files the user may not edit, and the first one otherwise.
        /// </summary>
        private static readonly byte[] FullAccessSecurityDescriptor = CreateSecurityDescriptor("O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FA;;;WD)");
        private static readonly byte[] ReadOnlySecurityDescriptor = CreateSecurityDescriptor("O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;0x1301a9;;;WD)");

        private readonly IProjectItemsController _controller;
        private readonly IOpenedFilesMonitorController _openedFilesMonitor;
        private readonly IDeleteQueue _deleteQueue;
        private readonly ITempFileDetector _tempFileDetector;
        private readonly IVirtualDriveListener _virtualDriveListener;
        private readonly IStorageSettings _settings;
        private readonly IEnumerable<IOpenCloseController> _openCloseControllers;
        private readonly ClientFeatures _clientFeatures;
        private readonly IContextThreadDispatcher _storageDispatcher;
        private readonly IPrioritizedQueue _queue;
        private readonly string _cachePath;
        /// <summary>
        /// Items whose deletion was requested in Cleanup and whose content must be removed on the
        /// last Close. OnRestored takes an item back out of this set, and the set is only touched
        /// from inside queued operations.
        /// </summary>
        private readonly HashSet<ProjectItem> _deleteOnClose = new HashSet<ProjectItem>();
        /// <summary>
        /// Set by Stop and read by Run on other threads; volatile keeps that read from being
        /// cached.
        /// </summary>
        private volatile bool _isStopping;
        /// <summary>
        /// Scratch buffer shared by Read and Write. It starts at 64 KiB, and GetIoBuffer replaces
        /// it with a larger array when a request exceeds its length; it never shrinks.
        /// </summary>
        private byte[] _ioBuffer = new byte[65536];

        public FspVirtualDrive(
            IProjectItemsController controller,
            IOpenedFilesMonitorController openedFilesMonitor,
            IDeleteQueue deleteQueue,
            ITempFileDetector tempFileDetector,
            IVirtualDriveListener virtualDriveListener,
            IStorageSettings settings,
            IEnumerable<IOpenCloseController> openCloseControllers,
            ClientFeatures clientFeatures,
            IContextThreadDispatcher storageDispatcher,
            IPrioritizedQueue queue,
            string cachePath)
        {
            // Every dependency except clientFeatures, storageDispatcher and cachePath is required,
            // and a null one throws here.
            _controller = controller ?? throw new ArgumentNullException(nameof(controller));
            _openedFilesMonitor = openedFilesMonitor ?? throw new ArgumentNullException(nameof(openedFilesMonitor));
            _deleteQueue = deleteQueue ?? throw new ArgumentNullException(nameof(deleteQueue));
            _tempFileDetector = tempFileDetector ?? throw new ArgumentNullException(nameof(tempFileDetector));
            _virtualDriveListener = virtualDriveListener ?? throw new ArgumentNullException(nameof(virtualDriveListener));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _openCloseControllers = openCloseControllers ?? throw new ArgumentNullException(nameof(openCloseControllers));
            _clientFeatures = clientFeatures;
            _storageDispatcher = storageDispatcher;
            _queue = queue ?? throw new ArgumentNullException(nameof(queue));
            _cachePath = cachePath;
        }

        /// <summary>
        /// After this call, Run rejects every new operation with STATUS_UNEXPECTED_IO_ERROR. Close
        /// still works because it uses RunAlways.
        /// </summary>
        public void Stop()
        {
            _isStopping = true;
        }

        /// <summary>
        /// True when called on the per-drive queue thread.
        /// </summary>
        public bool IsQueueThread => _queue.ThreadId == Thread.CurrentThread.ManagedThreadId;

        /// <summary>
        /// Reports the total and free space of the physical drive that holds the cache path. If
        /// that path has no root, both sizes stay zero and only the label is set.
        /// </summary>
        public override Int32 GetVolumeInfo(out VolumeInfo volumeInfo)
        {
            VolumeInfo info = new VolumeInfo();
            Int32 status = Run(() =>
                {
                    string root = Path.GetPathRoot(_cachePath);
                    if (!string.IsNullOrEmpty(root))
                    {
                        DriveInfo drive = new DriveInfo(root);
                        info.TotalSize = (ulong)drive.TotalSize;
                        info.FreeSize = (ulong)drive.AvailableFreeSpace;
                    }
                    info.SetVolumeLabel(VirtualDriveLabel.Value);
                    return STATUS_SUCCESS;
                });
            volumeInfo = info;
            return status;
        }

        /// <summary>
        /// The label is fixed, so renaming the volume is always refused as write-protected.
        /// </summary>
        public override Int32 SetVolumeLabel(String volumeLabel, out VolumeInfo volumeInfo)
        {
            volumeInfo = new VolumeInfo();
            return STATUS_MEDIA_WRITE_PROTECTED;
        }

        /// <summary>
        /// Used before a file is opened to obtain its attributes and security. Requests by id get
        /// read-only values without a lookup, and unknown paths get the same not-found status that
        /// Open returns.
        /// </summary>
        public override Int32 GetSecurityByName(String fileName, out UInt32 fileAttributes, ref Byte[] securityDescriptor)
        {
            UInt32 attributes = 0;
            Byte[] descriptor = null;
            Int32 status = Run(() =>
                {
                    string[] nameParts = SplitPath(fileName);
                    if (IsUriRequest(nameParts))
                    {
                        attributes = ATTRIBUTE_READONLY;
                        descriptor = ReadOnlySecurityDescriptor;
                        return STATUS_SUCCESS;
                    }
                    ProjectItem projectItem = _controller.GetProjectItemByPath(nameParts);
                    if (projectItem == null)
                    {
                        return GetNotFoundStatus(nameParts);
                    }
                    attributes = GetFileAttributes(projectItem);
                    descriptor = GetSecurityDescriptor(projectItem);
                    return STATUS_SUCCESS;
                });
            fileAttributes = attributes;
            // The descriptor is copied out only when the caller passed a buffer and the lookup
            // succeeded; a failed lookup leaves the caller's array untouched.
            if (status == STATUS_SUCCESS && securityDescriptor != null)
            {
                securityDescriptor = descriptor;
            }
            LogOperation("GetSecurityByName", null, fileName, $"attributes 0x{attributes:X}", status);
            return status;
        }

        /// <summary>
        /// Opens an existing item and returns an FspFileHandle as the file descriptor; no file node
        /// is used. Requests by id materialize a file through CreateUriFile first. Otherwise the
        /// item is found by path, Edit access is checked for data writes to files, and write access
        /// is demanded before the handle is registered.
        /// </summary>
        public override Int32 Open(String fileName, UInt32 createOptions, UInt32 grantedAccess,
            out Object fileNode, out Object fileDesc, out FileInfo fileInfo, out String normalizedName)
        {
            FileInfo info = new FileInfo();
            FspFileHandle handle = null;
            // Reduces the granted access to what the caller actually asked for, so the write and
            // data checks below react to the request rather than to every right the security
            // descriptor allowed.
            UInt32 requestedAccess = FspOperationContext.GetRequestedAccess(grantedAccess);
            Int32 status = Run(() =>
                {
                    string[] nameParts = SplitPath(fileName);
                    // A path such as "\@.getfilebyid.@\<guid>.ext" is served by creating a file
                    // for that id. Its handle never notifies the open/close controllers.
                    if (IsUriRequest(nameParts))
                    {
                        ProjectItem uriFile = CreateUriFile(nameParts);
                        if (uriFile == null)
                        {
                            return STATUS_OBJECT_NAME_NOT_FOUND;
                        }
                        handle = OpenHandle(uriFile, false);
                        info = GetFileInfo(uriFile);
                        return STATUS_SUCCESS;
                    }
                    ProjectItem projectItem = _controller.GetProjectItemByPath(nameParts);
                    if (projectItem == null)
                    {
                        return GetNotFoundStatus(nameParts);
                    }
                    bool wantsWrite = (requestedAccess & WRITE_DATA_ACCESS) != 0;
                    // Directories skip the Edit check, so opening a folder for write is not denied
                    // here.
                    if (wantsWrite && !projectItem.IsDirectory && !_controller.ValidateAccess(projectItem, AccessLevel.Edit))
                    {
                        return STATUS_ACCESS_DENIED;
                    }
                    // Dispositions that may create or overwrite also count as a write intent, even
                    // when no write bit was requested.
                    bool mayCreate = MayCreate(createOptions);
                    if (wantsWrite || mayCreate)
                    {
                        projectItem.DemandWriteAccess();
                    }
                    // Warns once per item when an outdated file is opened for modification. The
                    // flag is set before the notification is raised, so repeated opens of the same
                    // item stay silent.
                    if (projectItem.State == ProjectFileState.Outdated && ((requestedAccess & MODIFY_ACCESS) != 0 || mayCreate))
                    {
                        if (!projectItem.SuppressOutdatedNotification)
                        {
                            projectItem.SuppressOutdatedNotification = true;
                            _controller.RaiseProjectFilesNotification(
                                ProjectionsRepository.Properties.Resources.ProjectFilesWarnigTitle,
                                string.Format(ProjectionsRepository.Properties.Resources.OutdatedFileWasOpenedFormatString, projectItem.Name));
                        }
                    }
                    // The controllers are notified only when the caller asked for data access, and
                    // the handle remembers this so that Close notifies symmetrically.
                    handle = OpenHandle(projectItem, (requestedAccess & DATA_ACCESS) != 0);
                    info = GetFileInfo(projectItem);
                    return STATUS_SUCCESS;
                });
            fileNode = null;
            fileDesc = handle;
            fileInfo = info;
            normalizedName = null;
            // The log splits createOptions into the disposition (top byte) and the option bits
            // (low 24 bits).
            LogOperation("Open", handle?.OpenId, fileName,
                $"disposition {createOptions >> CREATE_DISPOSITION_SHIFT} options 0x{createOptions & 0xffffff:X} access 0x{grantedAccess:X} requested 0x{requestedAccess:X}", status);
            return status;
        }

        /// <summary>
        /// Creates a file or folder. The checks run in this order: an empty path or an existing
        /// item gives a collision, a prohibited extension is denied, a missing parent gives
        /// path-not-found, and the project root refuses creation. Then access is checked, and a
        /// file pending deletion under the same path is reused before a new item is made.
        /// </summary>
        public override Int32 Create(String fileName, UInt32 createOptions, UInt32 grantedAccess, UInt32 fileAttributes,
            Byte[] securityDescriptor, UInt64 allocationSize, out Object fileNode, out Object fileDesc, out FileInfo fileInfo, out String normalizedName)
        {
            FileInfo info = new FileInfo();
            FspFileHandle handle = null;
            Int32 status = Run(() =>
                {
                    string[] nameParts = SplitPath(fileName);
                    // An empty path names the root, which always exists.
                    if (nameParts.Length == 0)
                    {
                        return STATUS_OBJECT_NAME_COLLISION;
                    }
                    string name = nameParts[nameParts.Length - 1];
                    bool isDirectory = (createOptions & CREATE_OPTION_DIRECTORY_FILE) != 0;
                    if (_controller.GetProjectItemByPath(nameParts) != null)
                    {
                        return STATUS_OBJECT_NAME_COLLISION;
                    }
                    if (_settings.IsFileTypeProhibited(Path.GetExtension(name)))
                    {
                        _controller.RaiseProjectFilesNotification(
                            ProjectionsRepository.Properties.Resources.ProjectFilesWarnigTitle,
                            ProjectionsRepository.Properties.Resources.ProjectFilesNoCreateRootAccessStringFormat);
                        return STATUS_ACCESS_DENIED;
                    }
                    IFolderItem parentItem = _controller.GetProjectItemByPath(nameParts.Take(nameParts.Length - 1).ToArray()) as IFolderItem;
                    if (parentItem == null)
                    {
                        return STATUS_OBJECT_PATH_NOT_FOUND;
                    }
                    bool isTemp = _tempFileDetector.IsTempFile(name);
                    // Nothing may be created directly in the root. The warning is suppressed for
                    // temp names so that editors probing with scratch files do not flood the user
                    // with notifications.
                    if (parentItem.IsRoot)
                    {
                        if (!isTemp)
                        {
                            _controller.RaiseProjectFilesNotification(
                                ProjectionsRepository.Properties.Resources.ProjectFilesWarnigTitle,
                                ProjectionsRepository.Properties.Resources.ProjectFilesNoCreateRootAccessStringFormat);
                        }
                        return STATUS_ACCESS_DENIED;
                    }
                    // Because && binds tighter than ||, a non-directory temp file is created
                    // without checking Create access on the parent, while everything else needs
                    // that access.
                    if (!isDirectory && isTemp || _controller.ValidateAccess(parentItem, AccessLevel.Create))
                    {
                        ProjectItem newItem;
                        ProjectFile restoredFile;
                        // A file deleted earlier that is still waiting in the delete queue is
                        // revived instead of creating a new item. OnRestored removes it from the
                        // pending-close deletions, and ClearFile empties it so the caller sees a
                        // fresh, unhidden file.
                        if (!isDirectory && _deleteQueue.TryRestoreFile(Path.Combine(parentItem.FullPath, name), out restoredFile))
                        {
                            OnRestored(restoredFile);
                            ClearFile(restoredFile);
                            newItem = restoredFile;
                        }
                        else
                        {
                            newItem = isDirectory ? (ProjectItem)_controller.CreateFolder(parentItem, name) : _controller.CreateFile(parentItem, name);
                        }
                        if ((fileAttributes & ATTRIBUTE_HIDDEN) != 0)
                        {
                            newItem.SetIsHidden(true);
                        }
                        newItem.DemandWriteAccess();
                        handle = OpenHandle(newItem, false);
                        info = GetFileInfo(newItem);
                        return STATUS_SUCCESS;
                    }
                    // ECM clients receive an extra specific warning in addition to the generic
                    // no-access notification that follows.
                    if (_clientFeatures == ClientFeatures.ECM)
                    {
                        _controller.RaiseProjectFilesNotification(
                            ProjectionsRepository.Properties.Resources.ProjectFilesWarnigTitle,
                            ProjectionsRepository.Properties.Resources.ProjectFilesNoCreateECMAccessString);
                    }
                    _controller.RaiseProjectFilesNotification(
                        ProjectionsRepository.Properties.Resources.ProjectFilesWarnigTitle,
                        ProjectionsRepository.Properties.Resources.NoAccessToPerformAction);
                    return STATUS_ACCESS_DENIED;
                });
            fileNode = null;
            fileDesc = handle;
            fileInfo = info;
            normalizedName = null;
            LogOperation("Create", handle?.OpenId, fileName,
                $"disposition {createOptions >> CREATE_DISPOSITION_SHIFT} options 0x{createOptions & 0xffffff:X} access 0x{grantedAccess:X} attributes 0x{fileAttributes:X}", status);
            return status;
        }

        /// <summary>
        /// Truncates an open file to zero length, as done for overwrite dispositions. Directories
        /// are rejected and Edit access is required.
        /// </summary>
        public override Int32 Overwrite(Object fileNode, Object fileDesc,
            UInt32 fileAttributes, Boolean replaceFileAttributes, UInt64 allocationSize, out FileInfo fileInfo)
        {
            FileInfo info = new FileInfo();
            Int32 status = RunWithItem("Overwrite", fileDesc, projectItem =>
                {
                    IFileItem fileItem = projectItem as IFileItem;
                    if (fileItem == null)
                    {
                        return STATUS_FILE_IS_A_DIRECTORY;
                    }
                    if (!_controller.ValidateAccess(projectItem, AccessLevel.Edit))
                    {
                        return STATUS_ACCESS_DENIED;
                    }
                    using (Stream stream = fileItem.GetStream())
                    {
                        stream.SetLength(0);
                    }
                    bool isHidden = (fileAttributes & ATTRIBUTE_HIDDEN) != 0;
                    // When the hidden bit is requested the item is hidden even without
                    // replaceFileAttributes. A clear hidden bit only unhides the item when
                    // attributes are being replaced.
                    if (replaceFileAttributes || isHidden)
                    {
                        projectItem.SetIsHidden(isHidden);
                    }
                    projectItem.DemandWriteAccess();
                    // Every content change signals the drive listener, as Write and SetFileSize
                    // also do.
                    _virtualDriveListener.OnWrite();
                    info = GetFileInfo(projectItem);
                    return STATUS_SUCCESS;
                },
                () => $"attributes 0x{fileAttributes:X} replace {replaceFileAttributes}");
            fileInfo = info;
            return status;
        }

        /// <summary>
        /// Runs when the last user handle of an open is cleaned up. A delete flag takes precedence
        /// and only marks the item. Otherwise the requested timestamps are set to the current UTC
        /// time, and when no timestamp flag is set only a log line is written.
        /// </summary>
        public override void Cleanup(Object fileNode, Object fileDesc, String fileName, UInt32 flags)
        {
            if ((flags & CleanupDelete) != 0)
            {
                RunWithItem("Cleanup", fileDesc, projectItem =>
                    {
                        MarkAsDeleted(projectItem);
                        return STATUS_SUCCESS;
                    },
                    () => $"flags 0x{flags:X} delete");
                return;
            }
            if ((flags & (CleanupSetLastAccessTime | CleanupSetLastWriteTime)) == 0)
            {
                LogOperation("Cleanup", (fileDesc as FspFileHandle)?.OpenId, fileName, $"flags 0x{flags:X}", STATUS_SUCCESS);
                return;
            }
            RunWithItem("Cleanup", fileDesc, projectItem =>
                {
                    DateTime now = DateTime.UtcNow;
                    if ((flags & CleanupSetLastAccessTime) != 0)
                    {
                        projectItem.SetLastAccessTime(now);
                    }
                    if ((flags & CleanupSetLastWriteTime) != 0)
                    {
                        projectItem.SetLastWriteTime(now);
                    }
                    return STATUS_SUCCESS;
                },
                () => $"flags 0x{flags:X}");
        }

        /// <summary>
        /// Releases a handle. The directory buffer is disposed before queuing. RunAlways is used so
        /// that handles are released even after Stop.
        /// </summary>
        public override void Close(Object fileNode, Object fileDesc)
        {
            FspFileHandle handle = fileDesc as FspFileHandle;
            if (handle == null)
            {
                return;
            }
            handle.DirectoryBuffer?.Dispose();
            RunAlways(() =>
                {
                    // The item is fetched before its mapping is removed, because the controllers
                    // and the delete check below still need it.
                    ProjectItem projectItem = _openedFilesMonitor[handle.OpenId];
                    _openedFilesMonitor.RemoveOpenedFile(handle.OpenId);
                    if (projectItem != null && handle.NotifyClosed)
                    {
                        foreach (IOpenCloseController controller in _openCloseControllers)
                        {
                            controller.OnClosed(projectItem);
                        }
                    }
                    // Deletes content only for an item that reports it is no longer opened and was
                    // marked in Cleanup. Because of short-circuiting, Remove runs only in that
                    // case, and it consumes the mark so the content is queued for deletion at most
                    // once per marking.
                    bool deleteContent = projectItem != null && !projectItem.IsOpened && _deleteOnClose.Remove(projectItem);
                    if (deleteContent)
                    {
                        _deleteQueue.Delete(projectItem, DeleteMode.Content);
                    }
                    LogOperation("Close", handle.OpenId, Describe(projectItem), $"stillOpened {projectItem?.IsOpened} deleteContent {deleteContent}", STATUS_SUCCESS);
                    return STATUS_SUCCESS;
                });
        }

        /// <summary>
        /// Copies up to length bytes starting at offset into the native buffer. Reading at or past
        /// the end returns STATUS_END_OF_FILE. Otherwise the stream is read in a loop because Read
        /// may return fewer bytes than requested. For example, with a 100-byte file, offset 90 and
        /// length 20, the loop stops at 10 bytes and 10 is reported.
        /// </summary>
        public override Int32 Read(Object fileNode, Object fileDesc, IntPtr buffer, UInt64 offset, UInt32 length, out UInt32 bytesTransferred)
        {
            UInt32 transferred = 0;
            Int32 status = RunWithItem("Read", fileDesc, projectItem =>
                {
                    IFileItem fileItem = projectItem as IFileItem;
                    if (fileItem == null)
                    {
                        return STATUS_INVALID_DEVICE_REQUEST;
                    }
                    if (offset >= (ulong)fileItem.Size)
                    {
                        return STATUS_END_OF_FILE;
                    }
                    // The shared buffer is at least length bytes long, but it may be longer and
                    // hold stale data past readed; only readed bytes are copied out.
                    Byte[] data = GetIoBuffer(length);
                    int readed = 0;
                    using (Stream stream = fileItem.GetStream())
                    {
                        stream.Seek((long)offset, SeekOrigin.Begin);
                        while (readed < length)
                        {
                            int chunk = stream.Read(data, readed, (int)length - readed);
                            if (chunk == 0)
                            {
                                break;
                            }
                            readed += chunk;
                        }
                    }
                    Marshal.Copy(data, 0, buffer, readed);
                    transferred = (UInt32)readed;
                    return STATUS_SUCCESS;
                },
                () => $"offset {offset} length {length} transferred {transferred}");
            bytesTransferred = transferred;
            return status;
        }

        /// <summary>
        /// Answers attribute and size queries on an open handle from the item's current state.
        /// </summary>
        public override Int32 GetFileInfo(Object fileNode, Object fileDesc, out FileInfo fileInfo)
        {
            FileInfo info = new FileInfo();
            Int32 status = RunWithItem("GetFileInfo", fileDesc, projectItem =>
                {
                    info = GetFileInfo(projectItem);
                    return STATUS_SUCCESS;
                });
            fileInfo = info;
            return status;
        }

        /// <summary>
        /// Security is derived on every call from the item and the user's Edit access, so it can
        /// change while the handle is open.
        /// </summary>
        public override Int32 GetSecurity(Object fileNode, Object fileDesc, ref Byte[] securityDescriptor)
        {
            Byte[] descriptor = null;
            Int32 status = RunWithItem("GetSecurity", fileDesc, projectItem =>
                {
                    descriptor = GetSecurityDescriptor(projectItem);
                    return STATUS_SUCCESS;
                });
            if (status == STATUS_SUCCESS)
            {
                securityDescriptor = descriptor;
            }
            return status;
        }

        /// <summary>
        /// A null descriptor means a flush of the whole volume, which succeeds at once. For a file,
        /// nothing is written; only the current info is returned.
        /// </summary>
        public override Int32 Flush(Object fileNode, Object fileDesc, out FileInfo fileInfo)
        {
            FileInfo info = new FileInfo();
            if (fileDesc == null)
            {
                fileInfo = info;
                return STATUS_SUCCESS;
            }
            Int32 status = RunWithItem("Flush", fileDesc, projectItem =>
                {
                    info = GetFileInfo(projectItem);
                    return STATUS_SUCCESS;
                });
            fileInfo = info;
            return status;
        }

        /// <summary>
        /// Directory listings go through the base class's buffered helper, which takes its entries
        /// from ReadDirectoryEntry. Handles without a directory buffer are rejected as not a
        /// directory.
        /// </summary>
        public override Int32 ReadDirectory(Object fileNode, Object fileDesc, String pattern, String marker,
            IntPtr buffer, UInt32 length, out UInt32 bytesTransferred)
        {
            FspFileHandle handle = fileDesc as FspFileHandle;
            if (handle == null || handle.DirectoryBuffer == null)
            {
                bytesTransferred = 0;
                return STATUS_NOT_A_DIRECTORY;
            }
            return BufferedReadDirectory(handle.DirectoryBuffer, fileNode, fileDesc, pattern, marker, buffer, length, out bytesTransferred);
        }

        /// <summary>
        /// Returns one entry per call, using context to carry a DirectoryEnumeration between calls.
        /// The first call, made with a null context, builds a snapshot of the folder and starts
        /// after marker; later calls advance Index until the snapshot is exhausted, then return
        /// false.
        /// </summary>
        public override Boolean ReadDirectoryEntry(Object fileNode, Object fileDesc, String pattern, String marker,
            ref Object context, out String fileName, out FileInfo fileInfo)
        {
            DirectoryEnumeration enumeration = context as DirectoryEnumeration;
            if (enumeration == null)
            {
                DirectoryEnumeration created = null;
                Int32 status = RunWithItem("ReadDirectory", fileDesc, projectItem =>
                    {
                        IFolderItem folderItem = projectItem as IFolderItem;
                        if (folderItem == null)
                        {
                            return STATUS_NOT_A_DIRECTORY;
                        }
                        created = CreateDirectoryEnumeration(folderItem, marker);
                        return STATUS_SUCCESS;
                    },
                    () => $"marker '{marker}' entries {created?.Entries.Count - created?.Index}");
                // An enumeration that cannot be built ends the listing as empty rather than
                // returning an error status.
                if (status != STATUS_SUCCESS || created == null)
                {
                    fileName = null;
                    fileInfo = new FileInfo();
                    return false;
                }
                enumeration = created;
                context = enumeration;
            }
            if (enumeration.Index >= enumeration.Entries.Count)
            {
                fileName = null;
                fileInfo = new FileInfo();
                return false;
            }
            DirectoryEntry entry = enumeration.Entries[enumeration.Index++];
            fileName = entry.Name;
            fileInfo = entry.Info;
            return true;
        }

        /// <summary>
        /// Writes length bytes from the native buffer at offset. A write to end of file moves
        /// offset to the current size. Constrained I/O never grows the file: with a 100-byte file,
        /// offset 90 and length 20, length is cut to 10, and an offset of 100 or more writes
        /// nothing but still succeeds.
        /// </summary>
        public override Int32 Write(Object fileNode, Object fileDesc, IntPtr buffer, UInt64 offset, UInt32 length,
            Boolean writeToEndOfFile, Boolean constrainedIo, out UInt32 bytesTransferred, out FileInfo fileInfo)
        {
            FileInfo info = new FileInfo();
            UInt32 transferred = 0;
            Int32 status = RunWithItem("Write", fileDesc, projectItem =>
                {
                    IFileItem fileItem = projectItem as IFileItem;
                    if (fileItem == null)
                    {
                        return STATUS_INVALID_DEVICE_REQUEST;
                    }
                    if (!_controller.ValidateAccess(projectItem, AccessLevel.Edit))
                    {
                        return STATUS_ACCESS_DENIED;
                    }
                    try
                    {
                        ulong fileSize = (ulong)fileItem.Size;
                        if (writeToEndOfFile)
                        {
                            offset = fileSize;
                        }
                        if (constrainedIo)
                        {
                            if (offset >= fileSize)
                            {
                                info = GetFileInfo(projectItem);
                                return STATUS_SUCCESS;
                            }
                            if (offset + length > fileSize)
                            {
                                length = (UInt32)(fileSize - offset);
                            }
                        }
                        // Write access is demanded only after the constrained-I/O early exit, so a
                        // write that changes nothing makes no demand.
                        projectItem.DemandWriteAccess();
                        Byte[] data = GetIoBuffer(length);
                        Marshal.Copy(buffer, data, 0, (int)length);
                        using (Stream stream = fileItem.GetStream())
                        {
                            stream.Seek((long)offset, SeekOrigin.Begin);
                            stream.Write(data, 0, (int)length);
                        }
                        transferred = length;
                        info = GetFileInfo(projectItem);
                        return STATUS_SUCCESS;
                    }
                    finally
                    {
                        // The listener is signalled in finally, so it fires on early returns and
                        // exceptions after the access check as well.
                        _virtualDriveListener.OnWrite();
                    }
                },
                () => $"offset {offset} length {length} toEnd {writeToEndOfFile} constrained {constrainedIo} transferred {transferred}");
            bytesTransferred = transferred;
            fileInfo = info;
            return status;
        }

        /// <summary>
        /// Sets the end of file. An allocation-size request only has an effect when it is smaller
        /// than the current size, which truncates; a larger allocation is ignored because sizes are
        /// derived from the content. For example, size 1000 with an allocation request of 4096
        /// leaves the file unchanged, while an allocation request of 500 truncates it to 500.
        /// </summary>
        public override Int32 SetFileSize(Object fileNode, Object fileDesc, UInt64 newSize, Boolean setAllocationSize, out FileInfo fileInfo)
        {
            FileInfo info = new FileInfo();
            Int32 status = RunWithItem("SetFileSize", fileDesc, projectItem =>
                {
                    IFileItem fileItem = projectItem as IFileItem;
                    if (fileItem == null)
                    {
                        return STATUS_INVALID_DEVICE_REQUEST;
                    }
                    if (!_controller.ValidateAccess(projectItem, AccessLevel.Edit))
                    {
                        return STATUS_ACCESS_DENIED;
                    }
                    try
                    {
                        if (!setAllocationSize || newSize < (ulong)fileItem.Size)
                        {
                            projectItem.DemandWriteAccess();
                            using (Stream stream = fileItem.GetStream())
                            {
                                stream.SetLength((long)newSize);
                            }
                        }
                        info = GetFileInfo(projectItem);
                        return STATUS_SUCCESS;
                    }
                    finally
                    {
                        _virtualDriveListener.OnWrite();
                    }
                },
                () => $"size {newSize} allocation {setAllocationSize}");
            fileInfo = info;
            return status;
        }

        /// <summary>
        /// Applies attributes and timestamps from the caller; a zero or out-of-range time means
        /// "leave unchanged". Only the hidden bit of the attributes is stored. Items keep no
        /// separate change time, so a change time is written to the last write time first, and an
        /// explicit last write time then overrides it.
        /// </summary>
        public override Int32 SetBasicInfo(Object fileNode, Object fileDesc,
            UInt32 fileAttributes, UInt64 creationTime, UInt64 lastAccessTime, UInt64 lastWriteTime, UInt64 changeTime, out FileInfo fileInfo)
        {
            FileInfo info = new FileInfo();
            Int32 status = RunWithItem("SetBasicInfo", fileDesc, projectItem =>
                {
                    if (!_controller.ValidateAccess(projectItem, AccessLevel.Edit))
                    {
                        return STATUS_ACCESS_DENIED;
                    }
                    if (fileAttributes != INVALID_FILE_ATTRIBUTES)
                    {
                        projectItem.SetIsHidden((fileAttributes & ATTRIBUTE_HIDDEN) != 0);
                    }
                    DateTime value;
                    if (TryGetFileTime(creationTime, out value))
                    {
                        projectItem.SetCreationTime(value);
                    }
                    if (TryGetFileTime(lastAccessTime, out value))
                    {
                        projectItem.SetLastAccessTime(value);
                    }
                    if (TryGetFileTime(changeTime, out value))
                    {
                        projectItem.SetLastWriteTime(value);
                    }
                    if (TryGetFileTime(lastWriteTime, out value))
                    {
                        projectItem.SetLastWriteTime(value);
                    }
                    info = GetFileInfo(projectItem);
                    return STATUS_SUCCESS;
                },
                () => $"attributes 0x{fileAttributes:X} created {creationTime} accessed {lastAccessTime} written {lastWriteTime} changed {changeTime}");
            fileInfo = info;
            return status;
        }

        /// <summary>
        /// Checked before a delete-on-close is accepted. Folders must be empty, and the
        /// delete-access check may show a notification for protected top-level items.
        /// </summary>
        public override Int32 CanDelete(Object fileNode, Object fileDesc, String fileName)
        {
            return RunWithItem("CanDelete", fileDesc, projectItem =>
                {
                    if (!ValidateDeleteAccess(projectItem))
                    {
                        return STATUS_ACCESS_DENIED;
                    }
                    IFolderItem folderItem = projectItem as IFolderItem;
                    if (folderItem != null && !folderItem.IsEmpty)
                    {
                        return STATUS_DIRECTORY_NOT_EMPTY;
                    }
                    return STATUS_SUCCESS;
                });
        }

        /// <summary>
        /// The rename runs on the queue so that the handle's item is looked up again inside it. The
        /// log line reports the item mapped to the handle afterwards, which differs from the source
        /// after a replace.
        /// </summary>
        public override Int32 Rename(Object fileNode, Object fileDesc, String fileName, String newFileName, Boolean replaceIfExists)
        {
            FspFileHandle handle = fileDesc as FspFileHandle;
            if (handle == null)
            {
                return STATUS_INVALID_HANDLE;
            }
            return Run(() =>
                {
                    int status = RenameCore(handle, newFileName, replaceIfExists);
                    LogOperation("Rename", handle.OpenId, fileName, $"to {newFileName} replace {replaceIfExists} now {Describe(_openedFilesMonitor[handle.OpenId])}", status);
                    return status;
                });
        }

        /// <summary>
        /// Checks in order that the handle still maps to an item, that the item allows a move, that
        /// the file is not locked and that the item may be deleted. An empty target, meaning the
        /// root, is denied. An existing different target leads to a replace (files only, and only
        /// when replaceIfExists is set); otherwise the item is moved or renamed.
        /// </summary>
        private int RenameCore(FspFileHandle handle, String newFileName, Boolean replaceIfExists)
        {
            ProjectItem projectItem = _openedFilesMonitor[handle.OpenId];
            if (projectItem == null)
            {
                return STATUS_INVALID_HANDLE;
            }
            if (!projectItem.DemandMove())
            {
                return STATUS_ACCESS_DENIED;
            }
            ProjectFile projectFile = projectItem as ProjectFile;
            if (projectFile != null && projectFile.IsLocked)
            {
                return STATUS_ACCESS_DENIED;
            }
            if (!ValidateDeleteAccess(projectItem))
            {
                return STATUS_ACCESS_DENIED;
            }
            string[] targetNameParts = SplitPath(newFileName);
            if (targetNameParts.Length == 0)
            {
                return STATUS_ACCESS_DENIED;
            }
            ProjectItem targetProjectItem = _controller.GetProjectItemByPath(targetNameParts);
            // A target that resolves to the same item, such as a case-only rename, is treated as a
            // plain move.
            if (targetProjectItem != null && !ReferenceEquals(targetProjectItem, projectItem))
            {
                if (!replaceIfExists)
                {
                    return STATUS_OBJECT_NAME_COLLISION;
                }
                if (targetProjectItem.IsDirectory || projectItem.IsDirectory)
                {
                    return STATUS_ACCESS_DENIED;
                }
                return ReplaceItem(handle.OpenId, projectItem, targetProjectItem);
            }
            return MoveItem(projectItem, targetNameParts);
        }

        /// <summary>
        /// Security descriptors are computed from access rights, so a change request returns
        /// success without storing anything.
        /// </summary>
        public override Int32 SetSecurity(Object fileNode, Object fileDesc, AccessControlSections sections, Byte[] securityDescriptor)
        {
            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Moves or renames an item. HandleChangeTempState gets the first chance, and may fully
        /// handle renames that turn a temp file into a real file or the reverse. A same-folder move
        /// is a rename needing Rename access. A cross-folder move needs Create on both folders,
        /// Delete on the item and move permission, unless the new name is a temp name.
        /// </summary>
        private Int32 MoveItem(ProjectItem projectItem, String[] targetNameParts)
        {
            // The parent of the target path must resolve to a folder, otherwise the path is
            // reported as not found.
            IFolderItem oldParent = projectItem.Parent;
            IFolderItem newParent = _controller.GetProjectItemByPath(targetNameParts.Take(targetNameParts.Length - 1).ToArray()) as IFolderItem;
            if (newParent == null)
            {
                return STATUS_OBJECT_PATH_NOT_FOUND;
            }
            string newName = targetNameParts.Last();
            IFileItem fileItem = projectItem as IFileItem;
            if (fileItem != null && _controller.HandleChangeTempState(fileItem, newName, newParent, OnRestored))
            {
                return STATUS_SUCCESS;
            }
            if (ReferenceEquals(oldParent, newParent))
            {
                if (!_controller.ValidateAccess(projectItem, AccessLevel.Rename))
                {
                    return STATUS_ACCESS_DENIED;
                }
                projectItem.Rename(newName);
                return STATUS_SUCCESS;
            }
            if (!_tempFileDetector.IsTempFile(newName) && !(_controller.ValidateAccess(oldParent, AccessLevel.Create)
                && _controller.ValidateAccess(newParent, AccessLevel.Create)
                && _controller.ValidateAccess(projectItem, AccessLevel.Delete)
                && _controller.ValidateMoveAccess(projectItem, oldParent, newParent)))
            {
                return STATUS_ACCESS_DENIED;
            }
            projectItem.Move(newName, oldParent, newParent);
            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Replaces the target's content with the source. If the target is itself open, its old
        /// handle is remapped to an empty placeholder so later operations on it no longer reach the
        /// target. The source handle is then remapped to the target item, and the source's content
        /// is queued for deletion.
        /// </summary>
        private int ReplaceItem(long sourceOpenId, ProjectItem sourceProjectItem, ProjectItem targetProjectItem)
        {
            if (!_controller.ValidateAccess(sourceProjectItem, AccessLevel.Delete) || !_controller.ValidateAccess(targetProjectItem, AccessLevel.Edit))
            {
                return STATUS_ACCESS_DENIED;
            }
            targetProjectItem.ReplaceWith(sourceProjectItem);
            long openId;
            long revisedId;
            if (targetProjectItem.TryGetOpenId(out openId, out revisedId))
            {
                _openedFilesMonitor.RemoveOpenedFile(openId);
                _openedFilesMonitor.AddOpenedFile(openId, new EmptyFileItem(targetProjectItem.Name, null, _settings, _storageDispatcher));
                LogOperation("Replace", openId, Describe(targetProjectItem), "target handle remapped to empty file", STATUS_SUCCESS);
            }
            _openedFilesMonitor.RemoveOpenedFile(sourceOpenId);
            _openedFilesMonitor.AddOpenedFile(sourceOpenId, targetProjectItem);
            LogOperation("Replace", sourceOpenId, Describe(sourceProjectItem), "source handle remapped to " + Describe(targetProjectItem), STATUS_SUCCESS);
            _deleteQueue.Delete(sourceProjectItem, DeleteMode.Content);
            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Temp files may always be deleted. When deletion is refused for a non-temp item directly
        /// under the disk root, the user is told. Names longer than 15 characters are shortened to
        /// their first 14 plus "...", so a 20-character name appears as 14 characters and an
        /// ellipsis.
        /// </summary>
        private Boolean ValidateDeleteAccess(ProjectItem projectItem)
        {
            if (projectItem is TempFile || _controller.ValidateAccess(projectItem, AccessLevel.Delete))
            {
                return true;
            }
            IFolderItem parent = projectItem.Parent;
            if (parent != null && parent.IsDiskRoot() && !_tempFileDetector.IsTempFile(projectItem.Name))
            {
                _controller.RaiseProjectFilesNotification(
                    ProjectionsRepository.Properties.Resources.ProjectFilesWarnigTitle,
                    string.Format(
                        ProjectionsRepository.Properties.Resources.ProjectFilesNoDeleteRootAccessStringFormat,
                        projectItem.Name.Length > 15 ? projectItem.Name.Substring(0, 14) + "..." : projectItem.Name));
            }
            return false;
        }

        /// <summary>
        /// Queues only the reference for deletion, and records the item so that Close can delete
        /// its content when no open remains.
        /// </summary>
        private void MarkAsDeleted(ProjectItem projectItem)
        {
            _deleteQueue.Delete(projectItem, DeleteMode.Reference);
            _deleteOnClose.Add(projectItem);
            LogOperation("MarkAsDeleted", null, Describe(projectItem), $"opened {projectItem.IsOpened}", STATUS_SUCCESS);
        }

        /// <summary>
        /// Passed to the controller as a callback too, so a revived file is no longer deleted when
        /// its handles close.
        /// </summary>
        private void OnRestored(ProjectFile projectFile)
        {
            _deleteOnClose.Remove(projectFile);
            LogOperation("Restored", null, Describe(projectFile), null, STATUS_SUCCESS);
        }

        /// <summary>
        /// Extracts the disposition from the top byte: 0x05000000 gives 5, which is OVERWRITE_IF,
        /// so the result is true. A value of 1 (open only) gives false.
        /// </summary>
        private static bool MayCreate(UInt32 createOptions)
        {
            UInt32 disposition = createOptions >> CREATE_DISPOSITION_SHIFT;
            return disposition == DISPOSITION_SUPERSEDE || disposition == DISPOSITION_OPEN_IF || disposition == DISPOSITION_OVERWRITE_IF;
        }

        /// <summary>
        /// Called by the base class for exceptions that escape a callback; they are logged and
        /// mapped to an I/O error.
        /// </summary>
        public override Int32 ExceptionHandler(Exception ex)
        {
            Logger.Error("Unhandled exception in Fsp virtual drive", ex);
            return STATUS_UNEXPECTED_IO_ERROR;
        }

        /// <summary>
        /// Entry point for every callback except Close: once Stop has been called, the operation is
        /// not queued at all.
        /// </summary>
        private Int32 Run(Func<Int32> operation)
        {
            if (_isStopping)
            {
                return STATUS_UNEXPECTED_IO_ERROR;
            }
            return RunAlways(operation);
        }

        /// <summary>
        /// Runs the operation through the prioritized queue with Service priority and returns the
        /// status it set. If the delegate throws, the exception is logged and the status becomes
        /// STATUS_UNEXPECTED_IO_ERROR. If the delegate never ran, the initial value is returned.
        /// </summary>
        private Int32 RunAlways(Func<Int32> operation)
        {
            Int32 status = STATUS_UNEXPECTED_IO_ERROR;
            _queue.Invoke(() =>
                {
                    try
                    {
                        status = operation();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Fsp virtual drive operation failed", ex);
                        status = STATUS_UNEXPECTED_IO_ERROR;
                    }
                },
                PrioritizedQueueAction.Service);
            return status;
        }

        /// <summary>
        /// Resolves the handle's OpenId to its current item inside the queued call, so remaps done
        /// by ReplaceItem are seen. A missing handle or mapping gives STATUS_INVALID_HANDLE, and
        /// every outcome is logged.
        /// </summary>
        private Int32 RunWithItem(string name, Object fileDesc, Func<ProjectItem, Int32> operation, Func<String> details = null)
        {
            FspFileHandle handle = fileDesc as FspFileHandle;
            if (handle == null)
            {
                LogOperation(name, null, null, "no handle", STATUS_INVALID_HANDLE);
                return STATUS_INVALID_HANDLE;
            }
            return Run(() =>
                {
                    ProjectItem projectItem = _openedFilesMonitor[handle.OpenId];
                    int status = projectItem == null ? STATUS_INVALID_HANDLE : operation(projectItem);
                    LogOperation(name, handle.OpenId, Describe(projectItem),  OperationsLog != null ? details?.Invoke() : null, status);
                    return status;
                });
        }

        /// <summary>
        /// Failure statuses are logged as eight hex digits of the NTSTATUS value; success is logged
        /// as OK.
        /// </summary>
        private static void LogOperation(string name, long? openId, string path, String details, int status)
        {
            if (OperationsLog == null)
            {
                return;
            }
            string result = status == STATUS_SUCCESS ? "OK" : $"0x{status:X8}";
            OperationsLog.Info($"{name} #{openId} {path} {details} Result: {result}");
        }

        /// <summary>
        /// FullPath may throw for an item that is no longer attached, in which case only the type
        /// name is used, so logging never fails an operation.
        /// </summary>
        private static string Describe(ProjectItem projectItem)
        {
            if (projectItem == null)
            {
                return "<no item>";
            }
            try
            {
                return $"{projectItem.FullPath} ({projectItem.GetType().Name})";
            }
            catch (Exception)
            {
                return projectItem.GetType().Name;
            }
        }

        /// <summary>
        /// Grows the shared buffer on demand: a 100000-byte request replaces the 65536-byte array
        /// with a 100000-byte one, which is kept for later calls.
        /// </summary>
        private Byte[] GetIoBuffer(UInt32 length)
        {
            if (_ioBuffer.Length < length)
            {
                _ioBuffer = new Byte[(int)length];
            }
            return _ioBuffer;
        }

        /// <summary>
        /// Takes a free id from the monitor and maps it to the item before notifying, so
        /// controllers see the item as open. The handle records whether it was a directory and
        /// whether to notify on close.
        /// </summary>
        private FspFileHandle OpenHandle(ProjectItem projectItem, Boolean notifyOpened)
        {
            long openId = _openedFilesMonitor.FindFreeId();
            _openedFilesMonitor.AddOpenedFile(openId, projectItem);
            if (notifyOpened)
            {
                foreach (IOpenCloseController controller in _openCloseControllers)
                {
                    controller.OnOpened(projectItem);
                }
            }
            return new FspFileHandle(openId, projectItem.IsDirectory, notifyOpened);
        }

        /// <summary>
        /// Brings a revived file back to an empty, visible state before Create hands it out.
        /// </summary>
        private static void ClearFile(ProjectFile projectFile)
        {
            using (Stream stream = projectFile.GetStream())
            {
                stream.SetLength(0);
            }
            projectFile.SetIsHidden(false);
        }

        /// <summary>
        /// Callers check IsUriRequest first, so nameParts has two entries and the second holds the
        /// file name. Parsing is repeated here to obtain the id, and a null result means the name
        /// is not a GUID.
        /// </summary>
        private ProjectItem CreateUriFile(IReadOnlyList<string> nameParts)
        {
            string fileName = nameParts[1];
            Guid id;
            if (!Guid.TryParse(Path.GetFileNameWithoutExtension(fileName), out id))
            {
                return null;
            }
            return _controller.CreateUriFile(id, fileName);
        }

        /// <summary>
        /// Matches only two-segment paths whose first segment is the fixed lookup folder name and
        /// whose second segment, without its extension, parses as a GUID.
        /// </summary>
        private static bool IsUriRequest(IReadOnlyList<String> nameParts)
        {
            Guid id;
            return nameParts.Count == 2 && nameParts[0] == "@.getfilebyid.@"
                && Guid.TryParse(Path.GetFileNameWithoutExtension(nameParts[1]), out id);
        }

        /// <summary>
        /// Tells Windows whether the leaf or an ancestor is missing. For "\a\b\c", the result is
        /// NAME_NOT_FOUND when "\a\b" is a folder and PATH_NOT_FOUND when it is missing or a file.
        /// A single-segment path always gives NAME_NOT_FOUND.
        /// </summary>
        private Int32 GetNotFoundStatus(IReadOnlyList<String> nameParts)
        {
            if (nameParts.Count <= 1)
            {
                return STATUS_OBJECT_NAME_NOT_FOUND;
            }
            ProjectItem parent = _controller.GetProjectItemByPath(nameParts.Take(nameParts.Count - 1).ToArray());
            return parent is IFolderItem ? STATUS_OBJECT_NAME_NOT_FOUND : STATUS_OBJECT_PATH_NOT_FOUND;
        }

        /// <summary>
        /// Empty segments are dropped, so "\a\\b\" becomes ["a", "b"], while "\" and null both
        /// become an empty array, which means the root.
        /// </summary>
        private static string[] SplitPath(String fileName)
        {
            return (fileName ?? string.Empty).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Builds a complete snapshot of the folder when a listing starts. Non-root folders get "."
        /// and ".." first, and ".." falls back to the folder itself when its parent is not a
        /// ProjectItem. Children are sorted case-insensitively, and a child whose info throws is
        /// logged and left out rather than failing the listing.
        /// </summary>
        private DirectoryEnumeration CreateDirectoryEnumeration(IFolderItem folderItem, String marker)
        {
            folderItem.OnListed();
            List<DirectoryEntry> entries = new List<DirectoryEntry>();
            if (!folderItem.IsRoot)
            {
                ProjectItem current = (ProjectItem)folderItem;
                entries.Add(new DirectoryEntry(".", GetFileInfo(current)));
                entries.Add(new DirectoryEntry("..", GetFileInfo(current.Parent as ProjectItem ?? current)));
            }
            foreach (ProjectItem child in folderItem.Children.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    entries.Add(new DirectoryEntry(child.Name, GetFileInfo(child)));
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Unable to get attributes of '{child.Name}'", ex);
                }
            }
            return new DirectoryEnumeration(entries, GetStartIndex(entries, marker));
        }

        /// <summary>
        /// Finds where to resume after marker. An exact match resumes at the next entry; otherwise
        /// the first real name sorting after marker is used. With entries ".", "..", "a", "c",
        /// marker "a" gives 3 and marker "b" also gives 3. Marker "z" gives the count, which yields
        /// no entries.
        /// </summary>
        private static Int32 GetStartIndex(List<DirectoryEntry> entries, String marker)
        {
            if (marker == null)
            {
                return 0;
            }
            int exact = entries.FindIndex(x => string.Equals(x.Name, marker, StringComparison.OrdinalIgnoreCase));
            if (exact >= 0)
            {
                return exact + 1;
            }
            int next = entries.FindIndex(x => x.Name != "." && x.Name != ".." && StringComparer.OrdinalIgnoreCase.Compare(x.Name, marker) > 0);
            return next < 0 ? entries.Count : next;
        }

        /// <summary>
        /// Directories always get full access, so folders remain browsable. Files the user cannot
        /// edit are presented as read-only.
        /// </summary>
        private Byte[] GetSecurityDescriptor(ProjectItem projectItem)
        {
            if (projectItem.IsDirectory)
            {
                return FullAccessSecurityDescriptor;
            }
            if (!_controller.ValidateAccess(projectItem, AccessLevel.Edit))
            {
                return ReadOnlySecurityDescriptor;
            }
            return FullAccessSecurityDescriptor;
        }

        /// <summary>
        /// Times are converted to local time and clamped to the earliest representable file time.
        /// Access and change times repeat the last write time. Only file items have sizes, rounded
        /// up to the allocation unit: 5000 bytes gives (5000 + 4095) / 4096 * 4096 = 8192, and 0
        /// bytes gives 0.
        /// </summary>
        private FileInfo GetFileInfo(ProjectItem projectItem)
        {
            FileInfo info = new FileInfo();
            info.FileAttributes = GetFileAttributes(projectItem);
            info.CreationTime = GetValidFileTime(projectItem.CreationTime.ToLocalTime());
            info.LastWriteTime = GetValidFileTime(projectItem.LastWriteTime.ToLocalTime());
            info.LastAccessTime = info.LastWriteTime;
            info.ChangeTime = info.LastWriteTime;
            IFileItem fileItem = projectItem as IFileItem;
            if (fileItem != null)
            {
                info.FileSize = (ulong)fileItem.Size;
                info.AllocationSize = (info.FileSize + ALLOCATION_UNIT - 1) / ALLOCATION_UNIT * ALLOCATION_UNIT;
            }
            return info;
        }

        /// <summary>
        /// Combines the directory, hidden and read-only flags. A stored item whose storage state is
        /// Deleted additionally carries the compressed attribute. An item with no flags reports
        /// NORMAL, because Windows expects NORMAL to appear alone.
        /// </summary>
        private static UInt32 GetFileAttributes(ProjectItem projectItem)
        {
            UInt32 attributes = 0;
            if (projectItem.IsDirectory)
            {
                attributes |= ATTRIBUTE_DIRECTORY;
            }
            if (projectItem.IsHidden)
            {
                attributes |= ATTRIBUTE_HIDDEN;
            }
            if (projectItem.IsReadOnly)
            {
                attributes |= ATTRIBUTE_READONLY;
            }
            StoredProjectItem storedItem = projectItem as StoredProjectItem;
            if (storedItem != null && storedItem.StorageItem.StateInfo.State == ObjectState.Deleted)
            {
                attributes |= ATTRIBUTE_COMPRESSED;
            }
            return attributes != 0 ? attributes : ATTRIBUTE_NORMAL;
        }

        /// <summary>
        /// A value of zero means the caller left the time unchanged, and values above MaxFileTime
        /// cannot be converted; both return false so the setter is skipped.
        /// </summary>
        private static bool TryGetFileTime(UInt64 fileTime, out DateTime time)
        {
            if (fileTime == 0 || fileTime > MaxFileTime)
            {
                time = default(DateTime);
                return false;
            }
            time = DateTime.FromFileTimeUtc((long)fileTime);
            return true;
        }

        private static ulong GetValidFileTime(DateTime dateTime)
        {
            if (dateTime < MinFileTime)
            {
                return (ulong)MinFileTime.ToFileTime();
            }
            return (ulong)dateTime.ToFileTime();
        }

        /// <summary>
        /// Converts SDDL text into the binary self-relative form that is returned to the file
        /// system.
        /// </summary>
        private static byte[] CreateSecurityDescriptor(string sddl)
        {
            RawSecurityDescriptor descriptor = new RawSecurityDescriptor(sddl);
            byte[] rawDescriptor = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(rawDescriptor, 0);
            return rawDescriptor;
        }

        /// <summary>
        /// An immutable name and info pair captured when an enumeration snapshot is built.
        /// </summary>
        private class DirectoryEntry
        {
            public DirectoryEntry(string name, FileInfo info)
            {
                Name = name;
                Info = info;
            }

            public string Name { get; }
            public FileInfo Info { get; }
        }

        /// <summary>
        /// Holds the snapshot and cursor carried in the context of ReadDirectoryEntry. Index starts
        /// at the position given by GetStartIndex and is advanced by one for each entry returned.
        /// </summary>
        private class DirectoryEnumeration
        {
            public DirectoryEnumeration(List<DirectoryEntry> entries, Int32 index)
            {
                Entries = entries;
                Index = index;
            }

            public List<DirectoryEntry> Entries { get; }
            public Int32 Index { get; set; }
        }
    }
}

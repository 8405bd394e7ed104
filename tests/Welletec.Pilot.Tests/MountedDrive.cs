/*
 * Test fixture that lays out a temporary cache folder, mounts the program's drive on it and gives
 * tests direct driver-style calls into the mounted FileSystemBase. The helpers pin managed buffers
 * for Read and Write, loop ReadDirectoryEntry for listings, map backslash paths to disk paths or
 * project items, and poll the host's shared notice list. Dispose unmounts and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Fsp;
using Fsp.Interop;
using Welletec.Pilot.Common;
using Welletec.Pilot.VirtualFileSystem;
using Welletec.Pilot.VirtualFileSystem.Fsp;
using Welletec.Pilot.VirtualFileSystem.ProjectItems;
using Xunit;
using FileInfo = Fsp.Interop.FileInfo;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welletec.Pilot.Tests
{
    /// <summary>
    /// The program's own context over a new cache folder holding the project "Project" with
    /// "Docs\a.txt" ("hello"), mounted through the factory on the stand-in host.
    /// </summary>
    internal sealed class MountedDrive : IDisposable
    {
        public const uint READ_WRITE = 0x00120089 | 0x00120116;
        public const uint DIRECTORY = 0x00000001;

        /// <summary>
        /// A random folder name under the temp path gives each fixture its own cache, so tests
        /// never see each other's files.
        /// </summary>
        public readonly string CachePath = Path.Combine(Path.GetTempPath(), "pilot-" + Path.GetRandomFileName());
        public readonly VirtualFileSystemContext Context;
        public readonly IVirtualFileSystem FileSystem = new FspVirtualFileSystemFactory().CreateVirtualFileSystem();
        public readonly FileSystemBase Drive;

        public MountedDrive(NameValueCollection settings = null)
        {
            Directory.CreateDirectory(Path.Combine(CachePath, "Project", "Docs"));
            Directory.CreateDirectory(Path.Combine(CachePath, "Other"));
            File.WriteAllText(Disk(@"Project\Docs\a.txt"), "hello");
            // With no settings given an empty collection is used, so nothing is prohibited and
            // ClientFeatures keeps its default.
            Context = new VirtualFileSystemContext(Program.CLIENT_NAME, CachePath, new AppSettingsProvider(settings ?? new NameValueCollection()));
            FileSystem.Mount(Context);
            // The host is looked up by the drive's MountPoint plus ":"; if mounting failed Drive
            // stays null, and every helper that calls it then throws NullReferenceException.
            Drive = FileSystem.IsMounted ? FileSystemHost.Mounted(FileSystem.MountPoint + ":") : null;
        }

        /// <summary>
        /// Test paths use backslashes; they are switched to the platform separator, so
        /// "Project\Docs\a.txt" lands under CachePath on any OS.
        /// </summary>
        public string Disk(string path) => Path.Combine(CachePath, path.Replace('\\', Path.DirectorySeparatorChar));

        public int Open(string path, out object handle, uint access = READ_WRITE)
        {
            return Drive.Open(path, 1u << 24, access, out _, out handle, out _, out _);
        }

        public object Open(string path)
        {
            Assert.Equal(FileSystemBase.STATUS_SUCCESS, Open(path, out var handle));
            return handle;
        }

        public int Create(string path, out object handle, uint options = 0, uint attributes = 0)
        {
            return Drive.Create(path, options | (2u << 24), READ_WRITE, attributes, null, 0, out _, out handle, out _, out _);
        }

        public int Write(object handle, string text, ulong offset = 0, bool toEnd = false, bool constrained = false)
        {
            var data = System.Text.Encoding.UTF8.GetBytes(text);
            // Pinned so the address handed to the drive stays valid while it copies the bytes;
            // freed in finally even if Write throws.
            var buffer = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return Drive.Write(null, handle, buffer.AddrOfPinnedObject(), offset, (uint)data.Length, toEnd, constrained, out _, out _);
            }
            finally
            {
                buffer.Free();
            }
        }

        public int Read(object handle, ulong offset, uint length, out string text)
        {
            var data = new byte[length];
            var buffer = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                var status = Drive.Read(null, handle, buffer.AddrOfPinnedObject(), offset, length, out var transferred);
                // Only the transferred bytes are decoded: if 5 of 10 requested bytes come back,
                // text has those 5 bytes' characters and no trailing zeros.
                text = System.Text.Encoding.UTF8.GetString(data, 0, (int)transferred);
                return status;
            }
            finally
            {
                buffer.Free();
            }
        }

        public List<string> List(object handle, string marker = null)
        {
            var names = new List<string>();
            object context = null;
            while (Drive.ReadDirectoryEntry(null, handle, null, marker, ref context, out var name, out _))
                names.Add(name);
            return names;
        }

        public ProjectItem Item(string path)
        {
            // Empty parts are dropped, so "\Project\Docs" and "Project\\Docs" both give the parts
            // Project and Docs.
            return Context.Controller.GetProjectItemByPath(path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Waits up to two seconds for the host to be told of the notice.
        /// </summary>
        public static bool WaitForNotice(string fileName, NotifyAction action, NotifyFilter filter = NotifyFilter.None)
        {
            // 100 tries with 20 ms sleeps make the two-second limit.
            for (var i = 0; i < 100; i++)
            {
                lock (FileSystemHost.Notifications)
                {
                    // A notice matches when it carries every bit of the requested filter, so a
                    // filter with no bits set matches any notice.
                    if (FileSystemHost.Notifications.Any(x => x.FileName == fileName && x.Action == action && (x.Filter & filter) == filter))
                        return true;
                }
                Thread.Sleep(20);
            }
            return false;
        }

        public FileInfo Info(object handle)
        {
            Drive.GetFileInfo(null, handle, out var info);
            return info;
        }

        public void Dispose()
        {
            // Unmounted first, so the mount point is released for the next fixture before the
            // context's queue and the folder go away.
            FileSystem.Unmount();
            ((IDisposable)FileSystem).Dispose();
            Context.Dispose();
            foreach (var file in Directory.GetFiles(CachePath, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(CachePath, true);
        }
    }
}

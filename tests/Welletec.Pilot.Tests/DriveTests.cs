/*
 * Drives a mounted virtual drive end to end through the MountedDrive helper. Each test mounts a
 * drive, calls the WinFsp file system callbacks with paths rooted at the drive, and checks the NT
 * status each call returns. It then compares the result with the backing disk through Disk, which
 * takes paths without the leading backslash, and with the project model through Item. Tests that
 * check logging point log4net at a MemoryAppender and match rendered messages or logger names.
 * Notification tests read the shared FileSystemHost.Notifications list under its lock.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using Fsp;
using Fsp.Interop;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Microsoft.Win32;
using Welletec.Pilot.Core;
using Welletec.Pilot.VirtualFileSystem.Fsp;
using Welletec.Pilot.VirtualFileSystem.ProjectItems;
using Xunit;
using static Fsp.FileSystemBase;

namespace Welletec.Pilot.Tests
{
    public class DriveTests
    {
        /// <summary>
        /// Windows file attribute bits, compared with the uint attributes the drive reports.
        /// </summary>
        private const uint READONLY = 0x1;
        private const uint HIDDEN = 0x2;
        private const uint NORMAL = 0x80;

        [Fact]
        public void MountsAndCreatesAFileThroughTheDrive()
        {
            using (var drive = new MountedDrive())
            {
                Assert.True(drive.FileSystem.IsMounted);
                // The mount point is a bare letter; a colon is appended wherever FileSystemHost
                // looks a drive up by it.
                Assert.Matches("^[A-Z]$", drive.FileSystem.MountPoint);
                Assert.Equal(STATUS_SUCCESS, drive.Create(@"\Project\Docs\new.txt", out var handle));
                Assert.Equal(STATUS_SUCCESS, drive.Write(handle, "written"));
                // The disk is read only after Close, so the check sees the file as left by the
                // whole create, write and close cycle.
                drive.Drive.Close(null, handle);
                Assert.Equal("written", File.ReadAllText(drive.Disk(@"Project\Docs\new.txt")));
            }
        }

        [Fact]
        public void MountOnATakenMountPointReachesTheExceptionListener()
        {
            // Every event logged from here on is kept in memory for the assertions below.
            var appender = new MemoryAppender();
            BasicConfigurator.Configure(appender);
            var settings = new NameValueCollection { { "VirtualDriveLetter", "Q" } };
            // Both drives ask for letter Q. The second constructor returns without throwing, and
            // its failure shows only as an Error event from ExceptionListener carrying an
            // IOException.
            using (var first = new MountedDrive(settings))
            using (var second = new MountedDrive(settings))
            {
                Assert.Equal("Q", first.FileSystem.MountPoint);
                Assert.False(second.FileSystem.IsMounted);
                Assert.Contains(appender.GetEvents(), x => x.Level == Level.Error && x.LoggerName == typeof(ExceptionListener).FullName
                    && x.ExceptionObject is IOException);
            }
        }

        [Fact]
        public void UnmountStopsTheDriveAndReleasesTheMountPoint()
        {
            using (var drive = new MountedDrive())
            {
                // The same letter-and-colon key is used below to show that the host no longer
                // holds the mount point.
                var mountPoint = drive.FileSystem.MountPoint + ":";
                drive.FileSystem.Unmount();
                Assert.False(drive.FileSystem.IsMounted);
                Assert.Null(FileSystemHost.Mounted(mountPoint));
                // After Unmount, callbacks on the same drive object return
                // STATUS_UNEXPECTED_IO_ERROR instead of throwing.
                Assert.Equal(STATUS_UNEXPECTED_IO_ERROR, drive.Drive.GetVolumeInfo(out _));
                Assert.Equal(STATUS_UNEXPECTED_IO_ERROR, drive.Open(@"\Project\Docs\a.txt", out _));
            }
        }

        [Fact]
        public void BrowsesTheVolumeFoldersAndSecurity()
        {
            using (var drive = new MountedDrive())
            {
                Assert.Equal(STATUS_SUCCESS, drive.Drive.GetVolumeInfo(out var volume));
                Assert.True(volume.TotalSize > 0);

                // The root listing has no "." and ".." entries, unlike the Project listing below.
                Assert.Equal(new[] { "Other", "Project" }, drive.List(drive.Open(@"\")));
                drive.Create(@"\Project\b.txt", out _);
                drive.Create(@"\Project\C.txt", out _);
                var project = drive.Open(@"\Project");
                // Names sort case-insensitively, so b.txt comes before C.txt and C.txt before
                // Docs, after the dot entries.
                Assert.Equal(new[] { ".", "..", "b.txt", "C.txt", "Docs" }, drive.List(project));
                // With a marker, the listing resumes after the marker, compared
                // case-insensitively, and the dot entries are left out. "B.TXT" matches b.txt, so
                // only C.txt and Docs follow.
                Assert.Equal(new[] { "C.txt", "Docs" }, drive.List(project, "B.TXT"));
                // A marker that names no entry still works by position: "bb.txt" sorts between
                // b.txt and C.txt, giving the same result.
                Assert.Equal(new[] { "C.txt", "Docs" }, drive.List(project, "bb.txt"));

                // GetSecurityByName fills these by ref with the security descriptor bytes.
                byte[] full = new byte[0], readOnly = new byte[0];
                Assert.Equal(STATUS_SUCCESS, drive.Drive.GetSecurityByName(@"\Project\Docs\a.txt", out var attributes, ref full));
                Assert.Equal(NORMAL, attributes);
                Assert.Equal(STATUS_OBJECT_NAME_NOT_FOUND, drive.Drive.GetSecurityByName(@"\Project\Docs\x.txt", out _, ref full));
                // A missing file and a missing parent folder give different statuses.
                Assert.Equal(STATUS_OBJECT_PATH_NOT_FOUND, drive.Drive.GetSecurityByName(@"\Project\X\x.txt", out _, ref full));
                // The attribute is set on the disk file directly, and the drive reports it on the
                // next query; the descriptor changes with it.
                File.SetAttributes(drive.Disk(@"Project\Docs\a.txt"), FileAttributes.ReadOnly);
                Assert.Equal(STATUS_SUCCESS, drive.Drive.GetSecurityByName(@"\Project\Docs\a.txt", out attributes, ref readOnly));
                Assert.Equal(READONLY, attributes);
                Assert.NotEqual(full, readOnly);
            }
        }

        [Fact]
        public void ReadsFilesByPathAndById()
        {
            var appender = new MemoryAppender();
            BasicConfigurator.Configure(appender);
            using (var drive = new MountedDrive())
            {
                var handle = drive.Open(@"\Project\Docs\a.txt");
                // Reading 100 bytes from offset 1 of the five-byte "hello" returns only the four
                // bytes that exist.
                Assert.Equal(STATUS_SUCCESS, drive.Read(handle, 1, 100, out var text));
                Assert.Equal("ello", text);
                // Offset 5 equals the file length, so the read reports END_OF_FILE rather than an
                // empty success.
                Assert.Equal(STATUS_END_OF_FILE, drive.Read(handle, 5, 10, out _));
                // A handle opened for attributes only is not told to the open/close controllers.
                var closed = "Closed " + drive.Disk(@"Project\Docs\a.txt");
                Assert.Equal(STATUS_SUCCESS, drive.Open(@"\Project\Docs\a.txt", out var probe, 0x80));
                drive.Drive.Close(null, probe);
                Assert.DoesNotContain(appender.GetEvents(), x => x.RenderedMessage == closed);
                // The data handle is the last one counted for a.txt, so closing it makes
                // OpenCloseController log the close under the item's full disk path.
                drive.Drive.Close(null, handle);
                Assert.Contains(appender.GetEvents(), x => x.RenderedMessage == closed);

                var id = drive.Item(@"Project\Docs\a.txt").Id;
                // The special folder opens a file by the item's Guid Id, followed by an extension.
                Assert.Equal(STATUS_SUCCESS, drive.Read(drive.Open($@"\@.getfilebyid.@\{id}.txt"), 0, 10, out text));
                Assert.Equal("hello", text);
                // An unknown Guid reports the name as not found.
                Assert.Equal(STATUS_OBJECT_NAME_NOT_FOUND, drive.Open($@"\@.getfilebyid.@\{Guid.NewGuid()}.txt", out _));
            }
        }

        [Fact]
        public void CreatesFilesAndFoldersWhereAllowed()
        {
            // Only .exe is configured as prohibited; the check on f.EXE below shows it matches
            // regardless of case.
            var settings = new NameValueCollection { { "ProhibitedFileTypes", ".exe" } };
            using (var drive = new MountedDrive(settings))
            {
                Assert.Equal(STATUS_SUCCESS, drive.Create(@"\Project\Docs\Sub", out _, MountedDrive.DIRECTORY));
                Assert.True(Directory.Exists(drive.Disk(@"Project\Docs\Sub")));
                Assert.Equal(STATUS_SUCCESS, drive.Create(@"\Project\Docs\Sub\f.txt", out _));
                Assert.True(File.Exists(drive.Disk(@"Project\Docs\Sub\f.txt")));
                // The root accepts no new files.
                Assert.Equal(STATUS_ACCESS_DENIED, drive.Create(@"\f.txt", out _));
                Assert.Equal(STATUS_ACCESS_DENIED, drive.Create(@"\Project\f.EXE", out _));
                // Collisions are found case-insensitively: DOCS\A.TXT hits Docs\a.txt.
                Assert.Equal(STATUS_OBJECT_NAME_COLLISION, drive.Create(@"\Project\DOCS\A.TXT", out _));
                Assert.Equal(STATUS_OBJECT_PATH_NOT_FOUND, drive.Create(@"\Project\X\f.txt", out _));
                // A name like ~f.tmp becomes a TempFile item rather than a regular project file.
                Assert.Equal(STATUS_SUCCESS, drive.Create(@"\Project\~f.tmp", out _));
                Assert.IsType<TempFile>(drive.Item(@"Project\~f.tmp"));

                var original = drive.Item(@"Project\Docs\a.txt");
                var handle = drive.Open(@"\Project\Docs\a.txt");
                // Delete-on-cleanup removes the item from the model at once, while the handle
                // stays open and the disk file remains.
                drive.Drive.Cleanup(null, handle, null, CleanupDelete);
                Assert.Null(drive.Item(@"Project\Docs\a.txt"));
                // Recreating the name while the old handle is open succeeds. After that handle
                // closes, the model holds the original item object again, with an empty file still
                // on disk.
                Assert.Equal(STATUS_SUCCESS, drive.Create(@"\Project\Docs\a.txt", out var recreated));
                drive.Drive.Close(null, handle);
                Assert.Same(original, drive.Item(@"Project\Docs\a.txt"));
                Assert.Equal(0UL, drive.Info(recreated).FileSize);
                Assert.True(File.Exists(drive.Disk(@"Project\Docs\a.txt")));
            }
        }

        [Fact]
        public void WritesResizesAndSetsBasicInfo()
        {
            using (var drive = new MountedDrive())
            {
                drive.Create(@"\Project\w.txt", out var handle);
                Assert.Equal(STATUS_SUCCESS, drive.Write(handle, "hello"));
                // With toEnd the offset is ignored and "!" is appended, giving "hello!".
                Assert.Equal(STATUS_SUCCESS, drive.Write(handle, "!", 0, toEnd: true));
                // Constrained writes never grow the file. "hello!" is six bytes, so only "XY" fits
                // at offset 4, giving "hellXY"; the write at offset 6 writes nothing yet succeeds.
                Assert.Equal(STATUS_SUCCESS, drive.Write(handle, "XYZ", 4, constrained: true));
                Assert.Equal(STATUS_SUCCESS, drive.Write(handle, "XYZ", 6, constrained: true));
                Assert.Equal("hellXY", File.ReadAllText(drive.Disk(@"Project\w.txt")));

                Assert.Equal(STATUS_SUCCESS, drive.Drive.SetFileSize(null, handle, 3, false, out var info));
                Assert.Equal(3UL, info.FileSize);
                // With the allocation-size flag set, 100 leaves FileSize at 3.
                Assert.Equal(STATUS_SUCCESS, drive.Drive.SetFileSize(null, handle, 100, true, out info));
                Assert.Equal(3UL, info.FileSize);
                // Overwrite empties the file and leaves HIDDEN as its only attribute.
                Assert.Equal(STATUS_SUCCESS, drive.Drive.Overwrite(null, handle, HIDDEN, false, 0, out info));
                Assert.Equal(0UL, info.FileSize);
                Assert.Equal(HIDDEN, info.FileAttributes);

                // A fixed UTC time converted to the FILETIME ticks the callbacks take.
                var time = (ulong)new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc).ToFileTimeUtc();
                // Creation and last-write times are given; the zero arguments sit in the
                // last-access and change-time slots.
                Assert.Equal(STATUS_SUCCESS, drive.Drive.SetBasicInfo(null, handle, NORMAL, time, 0, time, 0, out info));
                Assert.Equal(NORMAL, info.FileAttributes);
                Assert.Equal(time, info.CreationTime);
                Assert.Equal(time, info.LastWriteTime);

                var readOnly = drive.Open(@"\Project\Docs\a.txt");
                // The handle was opened before the disk file became read-only. Writes through it
                // are still denied, so the check happens at write time as well as at open.
                File.SetAttributes(drive.Disk(@"Project\Docs\a.txt"), FileAttributes.ReadOnly);
                Assert.Equal(STATUS_ACCESS_DENIED, drive.Write(readOnly, "x"));
                Assert.Equal(STATUS_ACCESS_DENIED, drive.Open(@"\Project\Docs\a.txt", out _));
            }
        }

        [Fact]
        public void DeletesOnTheLastClose()
        {
            using (var drive = new MountedDrive())
            {
                var first = drive.Open(@"\Project\Docs\a.txt");
                var second = drive.Open(@"\Project\Docs\a.txt");
                Assert.Equal(STATUS_SUCCESS, drive.Drive.CanDelete(null, first, null));
                // The delete is requested on one of two open handles. The item leaves the model
                // when that handle closes, but the disk file stays until the last handle closes.
                drive.Drive.Cleanup(null, first, null, CleanupDelete);
                drive.Drive.Close(null, first);
                Assert.Null(drive.Item(@"Project\Docs\a.txt"));
                Assert.True(File.Exists(drive.Disk(@"Project\Docs\a.txt")));
                drive.Drive.Close(null, second);
                Assert.False(File.Exists(drive.Disk(@"Project\Docs\a.txt")));

                drive.Create(@"\Project\Docs\b.txt", out _);
                // Docs still holds b.txt, so the delete is refused as not empty.
                Assert.Equal(STATUS_DIRECTORY_NOT_EMPTY, drive.Drive.CanDelete(null, drive.Open(@"\Project\Docs"), null));
                // Project is refused outright with access denied.
                Assert.Equal(STATUS_ACCESS_DENIED, drive.Drive.CanDelete(null, drive.Open(@"\Project"), null));
            }
        }

        [Fact]
        public void RenamesMovesAndReplaces()
        {
            using (var drive = new MountedDrive())
            {
                drive.Create(@"\Project\Docs\b.txt", out var b);
                var moved = drive.Item(@"Project\Docs\b.txt");
                // A rename within the folder changes the disk name.
                Assert.Equal(STATUS_SUCCESS, drive.Drive.Rename(null, b, null, @"\Project\Docs\c.txt", false));
                Assert.True(File.Exists(drive.Disk(@"Project\Docs\c.txt")));
                Assert.Equal(STATUS_SUCCESS, drive.Drive.Rename(null, b, null, @"\Project\c.txt", false));
                // A move to another folder keeps the same item object.
                Assert.Same(moved, drive.Item(@"Project\c.txt"));
                Assert.False(File.Exists(drive.Disk(@"Project\Docs\c.txt")));
                // Moving into Other, or renaming the Project folder itself, is denied.
                Assert.Equal(STATUS_ACCESS_DENIED, drive.Drive.Rename(null, b, null, @"\Other\c.txt", false));
                Assert.Equal(STATUS_ACCESS_DENIED, drive.Drive.Rename(null, drive.Open(@"\Project"), null, @"\Renamed", false));
                // Without the replace flag, an existing target is a collision.
                Assert.Equal(STATUS_OBJECT_NAME_COLLISION, drive.Drive.Rename(null, b, null, @"\Project\Docs\a.txt", false));

                var target = drive.Item(@"Project\Docs\a.txt");
                var targetHandle = drive.Open(@"\Project\Docs\a.txt");
                drive.Write(b, "new");
                // With replace, b's content lands at a.txt but the model keeps the target's item
                // object, and b's old path disappears from disk.
                Assert.Equal(STATUS_SUCCESS, drive.Drive.Rename(null, b, null, @"\Project\Docs\a.txt", true));
                Assert.Same(target, drive.Item(@"Project\Docs\a.txt"));
                Assert.Equal("new", File.ReadAllText(drive.Disk(@"Project\Docs\a.txt")));
                Assert.False(File.Exists(drive.Disk(@"Project\c.txt")));
                // The handle opened on the replaced a.txt reads END_OF_FILE at offset 0, so it
                // does not see the new content.
                Assert.Equal(STATUS_END_OF_FILE, drive.Read(targetHandle, 0, 10, out _));
                // Handle b now writes to a.txt.
                Assert.Equal(STATUS_SUCCESS, drive.Write(b, "newer"));
                Assert.Equal("newer", File.ReadAllText(drive.Disk(@"Project\Docs\a.txt")));
            }
        }

        [Fact]
        public void EditorSaveRestoresTheDeletedOriginal()
        {
            using (var drive = new MountedDrive())
            {
                var original = drive.Item(@"Project\Docs\a.txt");
                var handle = drive.Open(@"\Project\Docs\a.txt");
                // This mirrors an editor save: the original is marked for deletion, a ~ temp file
                // is written, then the temp is renamed onto the original name. The rename needs no
                // replace flag because the delete already removed a.txt from the model.
                drive.Drive.Cleanup(null, handle, null, CleanupDelete);
                drive.Create(@"\Project\Docs\~a.tmp", out var temp);
                drive.Write(temp, "saved");
                Assert.Equal(STATUS_SUCCESS, drive.Drive.Rename(null, temp, null, @"\Project\Docs\a.txt", false));
                drive.Drive.Close(null, handle);
                drive.Drive.Close(null, temp);
                // After both handles close, the original item object is back at a.txt with the
                // saved content, and the temp file is gone from disk.
                Assert.Same(original, drive.Item(@"Project\Docs\a.txt"));
                Assert.Equal("saved", File.ReadAllText(drive.Disk(@"Project\Docs\a.txt")));
                Assert.False(File.Exists(drive.Disk(@"Project\Docs\~a.tmp")));

                // A rename to a .tmp name, even without a leading ~, turns the item into a
                // TempFile.
                Assert.Equal(STATUS_SUCCESS, drive.Drive.Rename(null, drive.Open(@"\Project\Docs\a.txt"), null, @"\Project\Docs\a.tmp", false));
                Assert.IsType<TempFile>(drive.Item(@"Project\Docs\a.tmp"));
            }
        }

        [Fact]
        public void TellsTheHostOfChangesInListedFolders()
        {
            using (var drive = new MountedDrive())
            {
                var notifier = (ProjectItemStateNotifier)drive.Context.StateChangedNotifier;
                // Listing Docs is what makes its changes reported to the host. Project is never
                // listed, so creating a file there sends no notice.
                drive.List(drive.Open(@"\Project\Docs"));
                drive.Create(@"\Project\unlisted.txt", out _);
                // An addition raised with the Storage trigger, even in the listed folder, sends no
                // notice either.
                notifier.Raise(x => x.FileAdded(Guid.Empty, @"Project\Docs\storage.txt", ProjectFileState.Actual, NotificationTrigger.Storage, true));
                drive.Create(@"\Project\Docs\listed.txt", out var listed);
                // Notices carry the upper-cased drive path.
                Assert.True(MountedDrive.WaitForNotice(@"\PROJECT\DOCS\LISTED.TXT", NotifyAction.Added));
                // The tests hold the lock on Notifications whenever they read or clear the list.
                lock (FileSystemHost.Notifications)
                {
                    Assert.DoesNotContain(FileSystemHost.Notifications, x => x.FileName.EndsWith("UNLISTED.TXT") || x.FileName.EndsWith("STORAGE.TXT"));
                }

                drive.Write(listed, "first edit");
                Assert.True(MountedDrive.WaitForNotice(@"\PROJECT\DOCS\LISTED.TXT", NotifyAction.Modified, NotifyFilter.ChangeLastWrite));
                lock (FileSystemHost.Notifications)
                {
                    FileSystemHost.Notifications.Clear();
                    // While the lock is held, the write to a.txt in the listed folder leaves the
                    // notifier waiting to record its notice. The pause lets it reach the lock
                    // before the five edits, so those edits queue up behind it.
                    drive.Write(drive.Open(@"\Project\Docs\a.txt"), "blocks the notifier");
                    Thread.Sleep(200);
                    for (var i = 0; i < 5; i++)
                        drive.Write(listed, "edit " + i);
                }
                Assert.True(MountedDrive.WaitForNotice(@"\PROJECT\DOCS\LISTED.TXT", NotifyAction.Modified, NotifyFilter.ChangeLastWrite));
                // The wait for last.txt ensures every queued notice before it has been recorded.
                drive.Create(@"\Project\Docs\last.txt", out _);
                Assert.True(MountedDrive.WaitForNotice(@"\PROJECT\DOCS\LAST.TXT", NotifyAction.Added));
                lock (FileSystemHost.Notifications)
                {
                    // Only one last-write notice exists for listed.txt, so the five queued edits
                    // were merged into one notice.
                    Assert.Single(FileSystemHost.Notifications, x => x.FileName == @"\PROJECT\DOCS\LISTED.TXT" && x.Filter.HasFlag(NotifyFilter.ChangeLastWrite));
                }
            }
        }

        [Fact]
        public void FindsTheWinFspInstallationInTheRegistry()
        {
            // A random folder name, so that no directory exists at that path until the test
            // creates it.
            var installDir = Path.Combine(Path.GetTempPath(), "winfsp-" + Path.GetRandomFileName());
            // The test expects no real WinFsp entry and needs write access to the 32-bit HKLM
            // view.
            Assert.False(FspInstallation.IsInstalled());
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (var key = hklm.CreateSubKey(@"SOFTWARE\WinFsp"))
                    key.SetValue("InstallDir", installDir);
                try
                {
                    // The InstallDir value alone is not enough; the bin subfolder must also exist.
                    Assert.False(FspInstallation.IsInstalled());
                    Directory.CreateDirectory(Path.Combine(installDir, "bin"));
                    Assert.True(FspInstallation.IsInstalled());
                }
                finally
                {
                    // Both the registry key and the folder are removed even when an assertion
                    // fails.
                    hklm.DeleteSubKeyTree(@"SOFTWARE\WinFsp");
                    Directory.Delete(installDir, true);
                }
            }
        }
    }
}

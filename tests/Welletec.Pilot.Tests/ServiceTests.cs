/*
 * Unit tests for the virtual drive's services: temp-file naming, settings parsing, drive-letter
 * choice, the prioritized work queue, opened-file tracking, the delete queue and the controller's
 * access checks. Settings-driven tests build a provider that holds a single key. Tests that need
 * projects and files use a MountedDrive inside a using block, so each test gets its own drive and
 * releases it when the test ends. The tests read that drive's items by relative path and its disk
 * files by full path.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using Welletec.Pilot.Common;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.ProjectionsRepository;
using Welletec.Pilot.VirtualFileSystem;
using Welletec.Pilot.VirtualFileSystem.ProjectItems;
using Welletec.Pilot.VirtualFileSystem.Queues;
using Welletec.Pilot.VirtualFileSystem.Settings;
using Xunit;

namespace Welletec.Pilot.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Wraps one name/value pair in an AppSettingsProvider, so a test controls exactly one
        /// configuration key.
        /// </summary>
        private static ISettingsProvider Settings(string name, string value)
        {
            return new AppSettingsProvider(new NameValueCollection { { name, value } });
        }

        [Fact]
        public void TempFileDetectorKnowsEditorHelperNames()
        {
            var detector = new TempFileDetector();
            // The tilde must lead the name and the tmp extension must be the last one, in any
            // case, for a name to count as temporary.
            Assert.True(detector.IsTempFile("~$report.docx"));
            Assert.True(detector.IsTempFile("AB12.TMP"));
            Assert.False(detector.IsTempFile("report.tmp.docx"));
            Assert.False(detector.IsTempFile("report~.docx"));
        }

        [Fact]
        public void StorageSettingsProhibitListedTypesIgnoringCaseAndDot()
        {
            // The list is split on semicolons with surrounding spaces, and entries match with or
            // without a leading dot and regardless of case; an empty extension is never
            // prohibited.
            var settings = new StorageSettings(Settings("ProhibitedFileTypes", ".exe; BAT"));
            Assert.True(settings.IsFileTypeProhibited(".EXE"));
            Assert.True(settings.IsFileTypeProhibited(".bat"));
            Assert.False(settings.IsFileTypeProhibited(".txt"));
            Assert.False(settings.IsFileTypeProhibited(string.Empty));
        }

        [Fact]
        public void DriveLettersStartWithTheConfiguredOneThenFromZDown()
        {
            // Lowercase "q" becomes 'Q' and comes first, then the scan runs down from 'Z',
            // skipping 'Q' so it appears only once; with no setting the list starts at 'Z'.
            var letters = VirtualDriveTools.GetDriveLettersToMount(Settings("VirtualDriveLetter", "q")).ToList();
            Assert.Equal(new[] { 'Q', 'Z', 'Y' }, letters.Take(3));
            Assert.Single(letters, 'Q');
            Assert.Equal('Z', VirtualDriveTools.GetDriveLettersToMount(Settings("VirtualDriveLetter", null)).First());
        }

        [Fact]
        public void PrioritizedQueueRunsOnItsThreadInlineWhenNestedAndRethrows()
        {
            using (var queue = new PrioritizedQueue())
            {
                int outer = 0, inner = 0;
                // The outer action runs on the queue's own thread, not the caller's, and the
                // nested Invoke from that thread runs inline on it.
                queue.Invoke(() =>
                    {
                        outer = Thread.CurrentThread.ManagedThreadId;
                        queue.Invoke(() => inner = Thread.CurrentThread.ManagedThreadId, PrioritizedQueueAction.Service);
                    },
                    PrioritizedQueueAction.Service);
                Assert.Equal(queue.ThreadId, outer);
                Assert.Equal(queue.ThreadId, inner);
                Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, outer);
                // An exception thrown inside a queued action reaches the caller of Invoke.
                Assert.Throws<InvalidOperationException>(() => queue.Invoke(() => throw new InvalidOperationException(), PrioritizedQueueAction.Service));
            }
        }

        [Fact]
        public void OpenedFilesMonitorSkipsIdsInUseAndRecordsThemOnTheItem()
        {
            var monitor = new OpenedFilesMonitor();
            var item = new EmptyFileItem("a.txt", null, null, null);
            // With ids 1 and 2 taken, the next free id is 3; the first id is stored on the item as
            // its open id and the second as its revised id.
            monitor.AddOpenedFile(1, item);
            monitor.AddOpenedFile(2, item);
            Assert.Equal(3, monitor.FindFreeId());
            Assert.True(item.TryGetOpenId(out var openId, out var revisedId));
            Assert.Equal(1, openId);
            Assert.Equal(2, revisedId);
            monitor.RemoveOpenedFile(1);
            monitor.RemoveOpenedFile(2);
            // Once both ids are removed, the indexer returns null and the item no longer reports
            // itself as opened.
            Assert.Null(monitor[1]);
            Assert.False(item.IsOpened);
        }

        [Fact]
        public void DeleteQueueRestoresByReferenceAndForgetsDeletedContent()
        {
            using (var drive = new MountedDrive())
            {
                var queue = drive.Context.DeleteQueue;
                var path = drive.Disk(@"Project\Docs\a.txt");
                var file = (ProjectFile)drive.Item(@"Project\Docs\a.txt");
                // A reference delete keeps the file, and restoring by an upper-cased path returns
                // the same instance, still found at its path, so path lookup ignores case.
                queue.Delete(file, DeleteMode.Reference);
                Assert.True(queue.TryRestoreFile(path.ToUpperInvariant(), out var restored));
                Assert.Same(file, restored);
                Assert.Same(file, drive.Item(@"Project\Docs\a.txt"));

                queue.Delete(file, DeleteMode.Reference);
                // A content delete removes the disk file, after which the path can no longer be
                // restored.
                queue.Delete(file, DeleteMode.Content);
                Assert.False(File.Exists(path));
                Assert.False(queue.TryRestoreFile(path, out _));
            }
        }

        [Fact]
        public void ControllerRefusesRenamingProjectsAndMovesOutOfTheProjects()
        {
            using (var drive = new MountedDrive())
            {
                var controller = drive.Context.Controller;
                var docs = (IFolderItem)drive.Item(@"Project\Docs");
                // A project itself cannot be renamed but a folder inside it can; a move into the
                // project is allowed, while a move into the drive root, reached by the empty path,
                // is refused.
                Assert.False(controller.ValidateAccess(drive.Item("Project"), AccessLevel.Rename));
                Assert.True(controller.ValidateAccess(docs, AccessLevel.Rename));
                var file = drive.Item(@"Project\Docs\a.txt");
                Assert.True(controller.ValidateMoveAccess(file, docs, (IFolderItem)drive.Item("Project")));
                Assert.False(controller.ValidateMoveAccess(file, docs, (IFolderItem)drive.Item(string.Empty)));
            }
        }
    }
}

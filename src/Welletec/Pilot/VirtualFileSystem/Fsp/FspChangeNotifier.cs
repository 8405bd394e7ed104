/*
 * Turns project item events into WinFsp change notifications and sends them from a background
 * thread. Each listener callback maps its event to a notify action and filter, then passes it to
 * Enqueue. Enqueue drops events that did not come from the file system or are not shown,
 * normalizes the path and skips duplicates that are already waiting. The "Fsp change notifier"
 * thread drains the queue in batches and passes each batch to FspMounter.Notify. Dispose closes
 * the queue, and the thread finishes once the queue is empty.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Welletec.Pilot.Common;
using Welletec.Pilot.Core;
using Welletec.Pilot.VirtualFileSystem.ProjectItems;
using Fsp.Interop;
using log4net;

namespace Welletec.Pilot.VirtualFileSystem.Fsp
{
    // Уведомляет Windows об изменениях виртуального тома, чтобы проводник обновлял вкладки,
    // открытые на подключенном диске.
    internal class FspChangeNotifier : IProjectItemStateListener, IDisposable
    {
        /// <summary>
        /// Upper bound on notifications sent in one Notify call; a larger backlog goes out as
        /// several consecutive batches.
        /// </summary>
        private const int MAX_BATCH_SIZE = 256;

        private static readonly ILog Logger = LogManager.GetLogger(typeof(FspChangeNotifier));

        private readonly FspMounter _mounter;
        private readonly BlockingCollection<NotifyInfo> _notifications = new BlockingCollection<NotifyInfo>();
        /// <summary>
        /// Keys (see GetKey) of notifications that are queued but not yet taken by Processing, so
        /// each identical notification sits in the queue at most once.
        /// </summary>
        private readonly ConcurrentHashSet<string> _pending = new ConcurrentHashSet<string>();

        public FspChangeNotifier(FspMounter mounter)
        {
            _mounter = mounter;
            // The thread starts in the constructor and runs for the object's lifetime; as a
            // background thread it does not keep the process alive.
            new System.Threading.Thread(Processing) { IsBackground = true, Name = "Fsp change notifier" }.Start();
        }

        public void FileAdded(Guid id, string path, ProjectFileState state, NotificationTrigger trigger, bool shown)
        {
            Enqueue(path, NotifyAction.Added, NotifyFilter.ChangeFileName, trigger, shown);
        }

        public void FileRemoved(Guid id, string path, NotificationTrigger trigger, bool shown)
        {
            Enqueue(path, NotifyAction.Removed, NotifyFilter.ChangeFileName, trigger, shown);
        }

        public void FileEdited(Guid id, string path, ProjectFileState state, NotificationTrigger trigger, bool shown)
        {
            // An edit reports the size change and the last-write change in one notification.
            Enqueue(path, NotifyAction.Modified, NotifyFilter.ChangeSize | NotifyFilter.ChangeLastWrite, trigger, shown);
        }

        public void DirectoryAdded(Guid id, string path, ProjectFileState state, NotificationTrigger trigger, bool shown)
        {
            Enqueue(path, NotifyAction.Added, NotifyFilter.ChangeDirName, trigger, shown);
        }

        public void DirectoryRemoved(Guid id, string path, NotificationTrigger trigger, bool shown)
        {
            Enqueue(path, NotifyAction.Removed, NotifyFilter.ChangeDirName, trigger, shown);
        }

        public void FileStateChanged(Guid id, string path, ProjectFileState newState, NotificationTrigger trigger, bool shown)
        {
            // File and directory state changes are both reported as attribute changes.
            Enqueue(path, NotifyAction.Modified, NotifyFilter.ChangeAttributes, trigger, shown);
        }

        public void DirectoryStateChanged(Guid id, string path, ProjectFileState newState, NotificationTrigger trigger, bool shown)
        {
            Enqueue(path, NotifyAction.Modified, NotifyFilter.ChangeAttributes, trigger, shown);
        }

        public void Dispose()
        {
            _notifications.CompleteAdding();
        }

        private void Enqueue(string path, NotifyAction action, NotifyFilter filter, NotificationTrigger trigger, bool shown)
        {
            // Only changes that came from the file system and are shown reach Windows; everything
            // else stops here.
            if (trigger != NotificationTrigger.FileSystem || !shown)
                return;
            // Empty paths and anything arriving after Dispose are dropped too.
            if (string.IsNullOrEmpty(path) || _notifications.IsAddingCompleted)
                return;

            // The name gets exactly one leading backslash and is upper-cased, so Docs\a.txt and
            // \\docs\A.TXT both become \DOCS\A.TXT and share one key.
            var notification = new NotifyInfo
            {
                FileName = "\\" + path.TrimStart('\\').ToUpperInvariant(),
                Action = action,
                Filter = filter
            };

            // TryAdd fails when an identical notification is already waiting, and that one then
            // covers this change as well.
            if (!_pending.TryAdd(GetKey(notification)))
                return;

            try
            {
                // Add throws InvalidOperationException if Dispose completed the queue after the
                // check above; the catch below absorbs that case.
                _notifications.Add(notification);
            }
            catch (InvalidOperationException)
            {
                // очередь уведомлений закрыта
            }
        }

        private void Processing()
        {
            // Blocks until a notification arrives, and ends once the queue is completed and empty.
            foreach (var first in _notifications.GetConsumingEnumerable())
            {
                var batch = new List<NotifyInfo> { first };
                // Takes whatever else is already queued, without waiting, until the batch holds
                // MAX_BATCH_SIZE items.
                while (batch.Count < MAX_BATCH_SIZE && _notifications.TryTake(out var next))
                {
                    batch.Add(next);
                }

                foreach (var notification in batch)
                {
                    // Keys are released before sending, so a change that arrives while Notify runs
                    // is queued again instead of being merged into a batch already taken.
                    _pending.TryRemove(GetKey(notification));
                }

                try
                {
                    // A failure is only logged, so one failed batch does not stop the loop or
                    // later batches.
                    _mounter.Notify(batch.ToArray());
                }
                catch (Exception ex)
                {
                    Logger.Warn("Unable to send Fsp change notifications", ex);
                }
            }
        }

        private static string GetKey(NotifyInfo notification)
        {
            // Two notifications are duplicates when action, filter and normalized name all match,
            // e.g. Modified|ChangeAttributes|\DOCS\A.TXT.
            return $"{notification.Action}|{notification.Filter}|{notification.FileName}";
        }
    }
}

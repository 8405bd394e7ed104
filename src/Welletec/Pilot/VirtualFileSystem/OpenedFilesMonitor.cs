/*
 * Hands out open ids and records each one in two places: this concurrent map from id to item, and
 * the item's own id list, which makes the item IsOpened. Adding and removing an id keep the two
 * records in step.
 */
using System.Collections.Concurrent;
using Welletec.Pilot.VirtualFileSystem.ProjectItems;

namespace Welletec.Pilot.VirtualFileSystem
{
    /// <summary>
    /// Maps the open ids of the drive's handles to items, and records each id on its item.
    /// </summary>
    public class OpenedFilesMonitor : IOpenedFilesMonitorController
    {
        private readonly ConcurrentDictionary<long, ProjectItem> _openedFiles = new ConcurrentDictionary<long, ProjectItem>();
        private long _lastId;

        public ProjectItem this[long openId] => _openedFiles.TryGetValue(openId, out var projectItem) ? projectItem : null;

        public long FindFreeId()
        {
            // The lock makes the increment and the in-use check one step for concurrent callers,
            // but the id is not held until AddOpenedFile runs.
            lock (_openedFiles)
            {
                do
                {
                    // The id wraps from long.MaxValue back to 1, so 0 is never handed out; 0 is
                    // what TryGetOpenId reports when there is no id.
                    _lastId = _lastId == long.MaxValue ? 1 : _lastId + 1;
                }
                while (_openedFiles.ContainsKey(_lastId));
                return _lastId;
            }
        }

        public void AddOpenedFile(long openId, ProjectItem projectItem)
        {
            _openedFiles[openId] = projectItem;
            projectItem.AddOpenId(openId);
        }

        public void RemoveOpenedFile(long openId)
        {
            // Only an id still in the map reaches its item, so a second removal of the same id
            // does nothing.
            if (_openedFiles.TryRemove(openId, out var projectItem))
            {
                projectItem.RemoveOpenId(openId);
            }
        }
    }
}

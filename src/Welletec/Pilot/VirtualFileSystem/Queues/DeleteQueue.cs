using System;
using System.Collections.Generic;
using System.IO;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.VirtualFileSystem.ProjectItems;

namespace Welletec.Pilot.VirtualFileSystem.Queues
{
    /// <summary>
    /// Keeps the items deleted by reference by their path until their content is deleted, so a
    /// file deleted and created again, as editors do when saving, stays the same item.
    /// </summary>
    public class DeleteQueue : IDeleteQueue
    {
        private readonly Dictionary<string, StoredProjectItem> _deleted = new Dictionary<string, StoredProjectItem>(StringComparer.OrdinalIgnoreCase);

        public void Delete(ProjectItem projectItem, DeleteMode mode)
        {
            // Only stored items are on disk and in the tree.
            if (!(projectItem is StoredProjectItem storedItem))
                return;
            if (mode == DeleteMode.Reference)
            {
                storedItem.Detach();
                storedItem.StorageItem.StateInfo.State = ObjectState.Deleted;
                _deleted[storedItem.FullPath] = storedItem;
                return;
            }
            if (_deleted.TryGetValue(storedItem.FullPath, out var deleted) && deleted == storedItem)
            {
                _deleted.Remove(storedItem.FullPath);
            }
            if (storedItem.IsDirectory)
            {
                if (Directory.Exists(storedItem.FullPath))
                    Directory.Delete(storedItem.FullPath);
            }
            else
            {
                File.Delete(storedItem.FullPath);
            }
        }

        public bool TryRestoreFile(string path, out ProjectFile projectFile)
        {
            projectFile = null;
            if (!_deleted.TryGetValue(path, out var deleted) || !(deleted is ProjectFile file))
                return false;
            _deleted.Remove(path);
            file.StorageItem.StateInfo.State = ObjectState.Alive;
            file.Attach(file.Parent);
            projectFile = file;
            return true;
        }
    }
}

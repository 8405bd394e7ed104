using System;
using Welletec.Pilot.Core;

namespace Welletec.Pilot.VirtualFileSystem.ProjectItems
{
    /// <summary>
    /// Hears of item changes. The path is the item's path on the drive, below its root; shown
    /// tells whether the item's folder has been listed.
    /// </summary>
    public interface IProjectItemStateListener
    {
        void FileAdded(Guid id, string path, ProjectFileState state, NotificationTrigger trigger, bool shown);

        void FileRemoved(Guid id, string path, NotificationTrigger trigger, bool shown);

        void FileEdited(Guid id, string path, ProjectFileState state, NotificationTrigger trigger, bool shown);

        void DirectoryAdded(Guid id, string path, ProjectFileState state, NotificationTrigger trigger, bool shown);

        void DirectoryRemoved(Guid id, string path, NotificationTrigger trigger, bool shown);

        void FileStateChanged(Guid id, string path, ProjectFileState newState, NotificationTrigger trigger, bool shown);

        void DirectoryStateChanged(Guid id, string path, ProjectFileState newState, NotificationTrigger trigger, bool shown);
    }
}

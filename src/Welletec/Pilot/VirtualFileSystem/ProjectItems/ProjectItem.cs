using System;
using System.Collections.Generic;
using System.IO;
using Welletec.Pilot.Core;

namespace Welletec.Pilot.VirtualFileSystem.ProjectItems
{
    /// <summary>
    /// An item of the drive. Changes made through it are told to the listeners of the root's
    /// notifier with the trigger FileSystem.
    /// </summary>
    public abstract class ProjectItem
    {
        private readonly List<long> _openIds = new List<long>();

        protected ProjectItem(string name, ProjectFolder parent)
        {
            Id = Guid.NewGuid();
            Name = name;
            Parent = parent;
            CreationTime = LastWriteTime = LastAccessTime = DateTime.UtcNow;
        }

        public Guid Id { get; }

        public string Name { get; private set; }

        /// <summary>
        /// The folder the item is in, or was in when it was deleted; null for the root.
        /// </summary>
        public ProjectFolder Parent { get; private set; }

        public string FullPath => Parent == null ? Name : Path.Combine(Parent.FullPath, Name);

        public abstract bool IsDirectory { get; }

        public bool IsHidden { get; private set; }

        public virtual bool IsReadOnly => false;

        public bool IsOpened => _openIds.Count > 0;

        public ProjectFileState State { get; private set; }

        public bool SuppressOutdatedNotification { get; set; }

        public DateTime CreationTime { get; protected set; }

        public DateTime LastWriteTime { get; protected set; }

        public DateTime LastAccessTime { get; private set; }

        /// <summary>
        /// The path on the drive below its root, such as "Project\Folder\File.txt".
        /// </summary>
        internal string DrivePath => Parent == null ? string.Empty : Parent.IsRoot ? Name : Parent.DrivePath + "\\" + Name;

        internal IReadOnlyList<long> OpenIds => _openIds;

        internal virtual ProjectItemStateNotifier Notifier => Parent?.Notifier;

        /// <summary>
        /// Gives the first and the latest open id of the handles on the item.
        /// </summary>
        public bool TryGetOpenId(out long openId, out long revisedId)
        {
            openId = _openIds.Count > 0 ? _openIds[0] : 0;
            revisedId = _openIds.Count > 0 ? _openIds[_openIds.Count - 1] : 0;
            return _openIds.Count > 0;
        }

        public void SetIsHidden(bool isHidden)
        {
            if (IsHidden != isHidden)
            {
                IsHidden = isHidden;
                RaiseStateChanged();
            }
        }

        public void SetCreationTime(DateTime time)
        {
            CreationTime = time;
        }

        public void SetLastWriteTime(DateTime time)
        {
            LastWriteTime = time;
        }

        public void SetLastAccessTime(DateTime time)
        {
            LastAccessTime = time;
        }

        /// <summary>
        /// The item is about to be changed: it becomes Modified, and a file is told as edited at
        /// the next write.
        /// </summary>
        public void DemandWriteAccess()
        {
            if (State != ProjectFileState.Modified)
            {
                State = ProjectFileState.Modified;
                RaiseStateChanged();
            }
            if (!IsDirectory)
            {
                Notifier?.RememberWrite(this);
            }
        }

        /// <summary>
        /// False for the root, the projects and an item in no folder.
        /// </summary>
        public bool DemandMove()
        {
            return Parent != null && !Parent.IsRoot;
        }

        public void Rename(string newName)
        {
            Move(newName, Parent, Parent);
        }

        public void Move(string newName, IFolderItem oldParent, IFolderItem newParent)
        {
            string oldPath = FullPath;
            string newPath = Path.Combine(newParent.FullPath, newName);
            if (oldPath != newPath)
            {
                if (IsDirectory)
                    Directory.Move(oldPath, newPath);
                else
                    File.Move(oldPath, newPath);
            }
            Detach();
            Name = newName;
            Attach((ProjectFolder)newParent);
        }

        /// <summary>
        /// The item keeps its identity and takes the source's content; the source leaves its
        /// folder.
        /// </summary>
        public void ReplaceWith(ProjectItem source)
        {
            using (Stream from = ((IFileItem)source).GetStream())
            using (Stream to = ((IFileItem)this).GetStream())
            {
                to.SetLength(0);
                from.CopyTo(to);
            }
            source.Detach();
            LastWriteTime = DateTime.UtcNow;
            RaiseEdited();
        }

        internal void Attach(ProjectFolder folder)
        {
            Parent = folder;
            folder.AddChild(this);
            Raise((listener, path, shown) =>
                {
                    if (IsDirectory)
                        listener.DirectoryAdded(Id, path, State, NotificationTrigger.FileSystem, shown);
                    else
                        listener.FileAdded(Id, path, State, NotificationTrigger.FileSystem, shown);
                });
        }

        /// <summary>
        /// Takes the item out of its folder; Parent still names the folder.
        /// </summary>
        internal void Detach()
        {
            Parent?.RemoveChild(this);
            Raise((listener, path, shown) =>
                {
                    if (IsDirectory)
                        listener.DirectoryRemoved(Id, path, NotificationTrigger.FileSystem, shown);
                    else
                        listener.FileRemoved(Id, path, NotificationTrigger.FileSystem, shown);
                });
        }

        internal void RaiseEdited()
        {
            Raise((listener, path, shown) => listener.FileEdited(Id, path, State, NotificationTrigger.FileSystem, shown));
        }

        internal void AddOpenId(long openId)
        {
            _openIds.Add(openId);
        }

        internal void RemoveOpenId(long openId)
        {
            _openIds.Remove(openId);
        }

        private void RaiseStateChanged()
        {
            Raise((listener, path, shown) =>
                {
                    if (IsDirectory)
                        listener.DirectoryStateChanged(Id, path, State, NotificationTrigger.FileSystem, shown);
                    else
                        listener.FileStateChanged(Id, path, State, NotificationTrigger.FileSystem, shown);
                });
        }

        private void Raise(Action<IProjectItemStateListener, string, bool> notice)
        {
            bool shown = Parent != null && Parent.IsListed;
            Notifier?.Raise(listener => notice(listener, DrivePath, shown));
        }
    }
}

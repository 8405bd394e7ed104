using System;
using System.IO;
using System.Linq;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.VirtualFileSystem.Queues;
using log4net;

namespace Welletec.Pilot.VirtualFileSystem.ProjectItems
{
    /// <summary>
    /// The tree of items over the local cache folder: its folders are the projects, and below
    /// them folders and files are what they are on disk.
    /// </summary>
    public class ProjectItemsController : IProjectItemsController
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ProjectItemsController));

        private readonly ProjectFolder _root;
        private readonly ITempFileDetector _tempFileDetector;
        private readonly IDeleteQueue _deleteQueue;
        private readonly IOpenedFilesMonitorController _openedFilesMonitor;

        public ProjectItemsController(string cachePath, ProjectItemStateNotifier notifier, ITempFileDetector tempFileDetector,
            IDeleteQueue deleteQueue, IOpenedFilesMonitorController openedFilesMonitor)
        {
            _tempFileDetector = tempFileDetector;
            _deleteQueue = deleteQueue;
            _openedFilesMonitor = openedFilesMonitor;
            _root = new ProjectFolder(cachePath, notifier);
            Load(_root);
        }

        public ProjectItem GetProjectItemByPath(string[] nameParts)
        {
            ProjectItem projectItem = _root;
            foreach (var name in nameParts)
            {
                projectItem = (projectItem as ProjectFolder)?.Children.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (projectItem == null)
                    return null;
            }
            return projectItem;
        }

        /// <summary>
        /// Edit is refused on read-only items, Create anywhere but in a folder below the root, and
        /// Rename and Delete on the root and the projects.
        /// </summary>
        public bool ValidateAccess(ProjectItem projectItem, AccessLevel accessLevel)
        {
            switch (accessLevel)
            {
                case AccessLevel.Edit:
                    return !projectItem.IsReadOnly;
                case AccessLevel.Create:
                    return projectItem is IFolderItem folderItem && !folderItem.IsRoot;
                default:
                    return projectItem.DemandMove();
            }
        }

        public bool ValidateAccess(IFolderItem folderItem, AccessLevel accessLevel)
        {
            return ValidateAccess((ProjectItem)folderItem, accessLevel);
        }

        /// <summary>
        /// Items move only within their project.
        /// </summary>
        public bool ValidateMoveAccess(ProjectItem projectItem, IFolderItem oldParent, IFolderItem newParent)
        {
            var project = GetProject(oldParent);
            return project != null && project == GetProject(newParent);
        }

        public void RaiseProjectFilesNotification(string title, string message)
        {
            Logger.WarnFormat("{0}: {1}", title, message);
        }

        public ProjectFile CreateFile(IFolderItem parent, string name)
        {
            File.Create(Path.Combine(parent.FullPath, name)).Dispose();
            var projectFile = NewFile(name, (ProjectFolder)parent);
            projectFile.Attach((ProjectFolder)parent);
            return projectFile;
        }

        public IFolderItem CreateFolder(IFolderItem parent, string name)
        {
            Directory.CreateDirectory(Path.Combine(parent.FullPath, name));
            var folder = new ProjectFolder(name, (ProjectFolder)parent);
            folder.Attach((ProjectFolder)parent);
            return folder;
        }

        public ProjectItem CreateUriFile(Guid id, string name)
        {
            return Find(_root, id) as ProjectFile;
        }

        /// <summary>
        /// A temp file renamed to the name of a file deleted by reference restores that file,
        /// which takes the temp file's content; otherwise the file is moved and becomes a file of
        /// the other kind. The handles on the file follow it.
        /// </summary>
        public bool HandleChangeTempState(IFileItem fileItem, string newName, IFolderItem newParent, Action<ProjectFile> onRestored)
        {
            var projectFile = fileItem as ProjectFile;
            if (projectFile == null || projectFile is TempFile == _tempFileDetector.IsTempFile(newName))
                return false;
            var folder = (ProjectFolder)newParent;
            var newPath = Path.Combine(folder.FullPath, newName);
            if (projectFile is TempFile && _deleteQueue.TryRestoreFile(newPath, out var restored))
            {
                restored.ReplaceWith(projectFile);
                MoveOpenIds(projectFile, restored);
                _deleteQueue.Delete(projectFile, DeleteMode.Content);
                onRestored(restored);
                return true;
            }
            File.Move(projectFile.FullPath, newPath);
            projectFile.Detach();
            var converted = NewFile(newName, folder);
            converted.Attach(folder);
            MoveOpenIds(projectFile, converted);
            return true;
        }

        private void Load(ProjectFolder folder)
        {
            foreach (var path in Directory.GetDirectories(folder.FullPath))
            {
                var child = new ProjectFolder(Path.GetFileName(path), folder);
                folder.AddChild(child);
                Load(child);
            }
            // Files in the cache folder itself belong to no project.
            if (folder.IsRoot)
                return;
            foreach (var path in Directory.GetFiles(folder.FullPath))
            {
                folder.AddChild(NewFile(Path.GetFileName(path), folder));
            }
        }

        private ProjectFile NewFile(string name, ProjectFolder parent)
        {
            return _tempFileDetector.IsTempFile(name) ? new TempFile(name, parent) : new ProjectFile(name, parent);
        }

        private void MoveOpenIds(ProjectItem from, ProjectItem to)
        {
            foreach (var openId in from.OpenIds.ToList())
            {
                _openedFilesMonitor.RemoveOpenedFile(openId);
                _openedFilesMonitor.AddOpenedFile(openId, to);
            }
        }

        private static ProjectItem Find(ProjectFolder folder, Guid id)
        {
            return folder.Children.Select(x => x.Id == id ? x : x is ProjectFolder child ? Find(child, id) : null).FirstOrDefault(x => x != null);
        }

        /// <summary>
        /// The project folder the folder is in or is; null for the root.
        /// </summary>
        private static ProjectItem GetProject(IFolderItem folderItem)
        {
            var projectItem = (ProjectItem)folderItem;
            while (projectItem.Parent != null && !projectItem.Parent.IsRoot)
            {
                projectItem = projectItem.Parent;
            }
            return projectItem.Parent == null ? null : projectItem;
        }
    }
}

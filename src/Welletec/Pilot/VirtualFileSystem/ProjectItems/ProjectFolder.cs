/*
 * A folder item with an in-memory list of its children. Only the root is built with a notifier;
 * the other folders leave it null and defer to their parent, so every item's Notifier resolves to
 * the root's notifier. IsListed becomes true after OnListed, and changes inside the folder are
 * then raised as shown.
 */
using System.Collections.Generic;

namespace Welletec.Pilot.VirtualFileSystem.ProjectItems
{
    public class ProjectFolder : StoredProjectItem, IFolderItem
    {
        private readonly List<ProjectItem> _children = new List<ProjectItem>();
        private readonly ProjectItemStateNotifier _notifier;

        /// <summary>
        /// The root: the local cache folder, whose folders are the projects.
        /// </summary>
        public ProjectFolder(string path, ProjectItemStateNotifier notifier) : base(path, null)
        {
            _notifier = notifier;
        }

        public ProjectFolder(string name, ProjectFolder parent) : base(name, parent)
        {
        }

        public override bool IsDirectory => true;

        /// <summary>
        /// Only the root constructor passes a null parent.
        /// </summary>
        public bool IsRoot => Parent == null;

        public IEnumerable<ProjectItem> Children => _children;

        public bool IsEmpty => _children.Count == 0;

        /// <summary>
        /// Once set, this flag is never reset.
        /// </summary>
        internal bool IsListed { get; private set; }

        internal override ProjectItemStateNotifier Notifier => _notifier ?? base.Notifier;

        public void OnListed()
        {
            IsListed = true;
        }

        public bool IsDiskRoot()
        {
            return IsRoot;
        }

        internal void AddChild(ProjectItem projectItem)
        {
            // The child is added without checking for a duplicate or an equal name.
            _children.Add(projectItem);
        }

        internal void RemoveChild(ProjectItem projectItem)
        {
            // Removing an item that is not in the list does nothing.
            _children.Remove(projectItem);
        }
    }
}

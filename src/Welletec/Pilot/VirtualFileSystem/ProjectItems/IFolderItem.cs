using System.Collections.Generic;

namespace Welletec.Pilot.VirtualFileSystem.ProjectItems
{
    public interface IFolderItem
    {
        /// <summary>
        /// True for the drive's root, whose folders are the projects.
        /// </summary>
        bool IsRoot { get; }

        string FullPath { get; }

        IEnumerable<ProjectItem> Children { get; }

        bool IsEmpty { get; }

        /// <summary>
        /// Called when the folder's content is listed; changes in a listed folder are shown.
        /// </summary>
        void OnListed();

        bool IsDiskRoot();
    }
}

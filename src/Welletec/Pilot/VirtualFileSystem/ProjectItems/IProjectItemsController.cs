using System;
using Welletec.Pilot.DataClasses;

namespace Welletec.Pilot.VirtualFileSystem.ProjectItems
{
    public interface IProjectItemsController
    {
        /// <summary>
        /// The item at the path below the drive's root, names compared ignoring case; no names
        /// give the root, a missing item null.
        /// </summary>
        ProjectItem GetProjectItemByPath(string[] nameParts);

        bool ValidateAccess(ProjectItem projectItem, AccessLevel accessLevel);

        bool ValidateAccess(IFolderItem folderItem, AccessLevel accessLevel);

        bool ValidateMoveAccess(ProjectItem projectItem, IFolderItem oldParent, IFolderItem newParent);

        void RaiseProjectFilesNotification(string title, string message);

        ProjectFile CreateFile(IFolderItem parent, string name);

        IFolderItem CreateFolder(IFolderItem parent, string name);

        /// <summary>
        /// The file with the id, or null.
        /// </summary>
        ProjectItem CreateUriFile(Guid id, string name);

        /// <summary>
        /// Renames a temp file to a regular name or a regular file to a temp name, into the new
        /// parent. False when the rename does not change the temp state.
        /// </summary>
        bool HandleChangeTempState(IFileItem fileItem, string newName, IFolderItem newParent, Action<ProjectFile> onRestored);
    }
}

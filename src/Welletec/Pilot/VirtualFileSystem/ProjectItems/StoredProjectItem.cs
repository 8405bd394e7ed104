/*
 * Gives items kept in the local cache folder their times and read-only flag from disk, plus a
 * storage record of their own.
 */
using System.IO;
using Welletec.Pilot.DataClasses;

namespace Welletec.Pilot.VirtualFileSystem.ProjectItems
{
    /// <summary>
    /// An item kept in the local cache folder, at its FullPath.
    /// </summary>
    public abstract class StoredProjectItem : ProjectItem
    {
        protected StoredProjectItem(string name, ProjectFolder parent) : base(name, parent)
        {
            // The base constructor has already set Name and Parent, so FullPath is complete here;
            // the disk times replace the base's current-time values.
            CreationTime = File.GetCreationTimeUtc(FullPath);
            LastWriteTime = File.GetLastWriteTimeUtc(FullPath);
        }

        public StorageItem StorageItem { get; } = new StorageItem();

        /// <summary>
        /// File.Exists is false for a directory, so a folder is never read-only here.
        /// </summary>
        public override bool IsReadOnly => File.Exists(FullPath) && (File.GetAttributes(FullPath) & FileAttributes.ReadOnly) != 0;
    }
}

using System.IO;

namespace Welletec.Pilot.VirtualFileSystem.ProjectItems
{
    public class ProjectFile : StoredProjectItem, IFileItem
    {
        public ProjectFile(string name, ProjectFolder parent) : base(name, parent)
        {
        }

        public override bool IsDirectory => false;

        /// <summary>
        /// Set while the storage holds a lock on the file; a locked file is not moved.
        /// </summary>
        public bool IsLocked { get; set; }

        public long Size => File.Exists(FullPath) ? new FileInfo(FullPath).Length : 0;

        /// <summary>
        /// Opens the file on disk, read-only where the file is.
        /// </summary>
        public Stream GetStream()
        {
            return new FileStream(FullPath, FileMode.Open, IsReadOnly ? FileAccess.Read : FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
        }
    }
}

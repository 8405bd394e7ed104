using System.IO;
using Welletec.Pilot.Common;
using Welletec.Pilot.VirtualFileSystem.Settings;

namespace Welletec.Pilot.VirtualFileSystem.ProjectItems
{
    /// <summary>
    /// A file with no content, for a handle whose file took other content.
    /// </summary>
    public class EmptyFileItem : ProjectItem, IFileItem
    {
        public EmptyFileItem(string name, ProjectFolder parent, IStorageSettings settings, IContextThreadDispatcher storageDispatcher)
            : base(name, parent)
        {
        }

        public override bool IsDirectory => false;

        public long Size => 0;

        public Stream GetStream()
        {
            return new MemoryStream();
        }
    }
}

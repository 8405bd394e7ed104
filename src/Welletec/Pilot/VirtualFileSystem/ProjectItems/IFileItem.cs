using System.IO;

namespace Welletec.Pilot.VirtualFileSystem.ProjectItems
{
    public interface IFileItem
    {
        long Size { get; }

        /// <summary>
        /// A new stream over the file's content; the caller disposes it.
        /// </summary>
        Stream GetStream();
    }
}

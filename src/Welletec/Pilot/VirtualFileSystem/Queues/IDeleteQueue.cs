using Welletec.Pilot.VirtualFileSystem.ProjectItems;

namespace Welletec.Pilot.VirtualFileSystem.Queues
{
    public interface IDeleteQueue
    {
        void Delete(ProjectItem projectItem, DeleteMode mode);

        /// <summary>
        /// Puts back the file deleted by reference under the path, if there is one.
        /// </summary>
        bool TryRestoreFile(string path, out ProjectFile projectFile);
    }
}

using Welletec.Pilot.VirtualFileSystem.ProjectItems;

namespace Welletec.Pilot.VirtualFileSystem
{
    public interface IOpenedFilesMonitorController
    {
        /// <summary>
        /// The item opened under the id, or null.
        /// </summary>
        ProjectItem this[long openId] { get; }

        long FindFreeId();

        void AddOpenedFile(long openId, ProjectItem projectItem);

        void RemoveOpenedFile(long openId);
    }
}

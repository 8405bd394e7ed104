using Welletec.Pilot.VirtualFileSystem.ProjectItems;

namespace Welletec.Pilot.VirtualFileSystem
{
    public interface IOpenCloseController
    {
        /// <summary>
        /// Called for each handle opened for the item's data.
        /// </summary>
        void OnOpened(ProjectItem projectItem);

        /// <summary>
        /// Called for each handle closed on the item whose open was told to OnOpened.
        /// </summary>
        void OnClosed(ProjectItem projectItem);
    }
}

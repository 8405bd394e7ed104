namespace Welletec.Pilot.VirtualFileSystem.ProjectItems
{
    public interface IProjectItemStateNotifier
    {
        void AddItemStateListener(IProjectItemStateListener listener);
    }
}

/*
 * A drive that mounts a context and then reports its mount point and mounted state.
 */
namespace Welletec.Pilot.VirtualFileSystem
{
    public interface IVirtualFileSystem
    {
        bool IsMounted { get; }

        string MountPoint { get; }

        void Mount(IVirtualFileSystemContext context);

        void Unmount();
    }
}

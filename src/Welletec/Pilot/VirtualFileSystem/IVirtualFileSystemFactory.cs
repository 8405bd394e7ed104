/*
 * Creates the virtual file system; the caller mounts it afterwards.
 */
namespace Welletec.Pilot.VirtualFileSystem
{
    public interface IVirtualFileSystemFactory
    {
        IVirtualFileSystem CreateVirtualFileSystem();
    }
}

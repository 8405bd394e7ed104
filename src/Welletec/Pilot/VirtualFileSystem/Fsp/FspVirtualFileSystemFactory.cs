/*
 * Returns a new file system on each call, not yet mounted; the caller must call Mount.
 */
using Welletec.Pilot.VirtualFileSystem;

namespace Welletec.Pilot.VirtualFileSystem.Fsp
{
    public class FspVirtualFileSystemFactory : IVirtualFileSystemFactory
    {
        public IVirtualFileSystem CreateVirtualFileSystem()
        {
            return new FspVirtualFileSystem();
        }
    }
}

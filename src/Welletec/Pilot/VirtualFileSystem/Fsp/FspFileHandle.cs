using Fsp;

namespace Welletec.Pilot.VirtualFileSystem.Fsp
{
    internal class FspFileHandle
    {
        public FspFileHandle(long openId, bool isDirectory)
        {
            OpenId = openId;
            if (isDirectory)
            {
                // Only directory handles get a listing buffer. For files DirectoryBuffer stays
                // null.
                DirectoryBuffer = new FileSystemBase.DirectoryBuffer();
            }
        }

        public long OpenId { get; }

        public FileSystemBase.DirectoryBuffer DirectoryBuffer { get; }
    }
}

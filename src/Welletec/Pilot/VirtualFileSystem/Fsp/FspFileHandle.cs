using Fsp;

namespace Welletec.Pilot.VirtualFileSystem.Fsp
{
    internal class FspFileHandle
    {
        public FspFileHandle(long openId, bool isDirectory, bool notifyClosed)
        {
            OpenId = openId;
            NotifyClosed = notifyClosed;
            if (isDirectory)
            {
                // Only directory handles get a listing buffer. For files DirectoryBuffer stays
                // null.
                DirectoryBuffer = new FileSystemBase.DirectoryBuffer();
            }
        }

        public long OpenId { get; }

        /// <summary>
        /// True when the open/close controllers were told of the open, so they are told of the
        /// close too.
        /// </summary>
        public bool NotifyClosed { get; }

        public FileSystemBase.DirectoryBuffer DirectoryBuffer { get; }
    }
}

namespace Welletec.Pilot.VirtualFileSystem
{
    public interface IVirtualDriveListener
    {
        /// <summary>
        /// Called after each write through the drive.
        /// </summary>
        void OnWrite();
    }
}

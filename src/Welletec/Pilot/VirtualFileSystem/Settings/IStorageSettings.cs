namespace Welletec.Pilot.VirtualFileSystem.Settings
{
    public interface IStorageSettings
    {
        /// <summary>
        /// True when files with the extension, such as ".exe", may not be stored.
        /// </summary>
        bool IsFileTypeProhibited(string extension);
    }
}

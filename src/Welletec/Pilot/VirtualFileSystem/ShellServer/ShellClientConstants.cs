namespace Welletec.Pilot.VirtualFileSystem.ShellServer
{
    public static class ShellClientConstants
    {
        /// <summary>
        /// The file system name the virtual drive reports, such as "PilotFS".
        /// </summary>
        public static string GetDriveFormat(string clientName)
        {
            return clientName.Replace(" ", string.Empty) + "FS";
        }
    }
}

/*
 * Builds the log folder path, three levels below the current user's local application data folder.
 */
using System;
using System.IO;

namespace Welletec.Pilot.Common
{
    public static class SpecialDirectoryProvider
    {
        public static string GetLogFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welletec", "Pilot", "Logs");
        }
    }
}

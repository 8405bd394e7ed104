/*
 * Console entry point that serves a local cache folder as a virtual drive until Enter is pressed.
 * The folder and App.config's appSettings go into a context, the factory's file system mounts that
 * context, and the same file system unmounts it. A missing or absent folder exits with 2.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Welletec.Pilot.Common;
using Welletec.Pilot.VirtualFileSystem;
using Welletec.Pilot.VirtualFileSystem.Fsp;
using log4net.Config;

namespace Welletec.Pilot
{
    public static class Program
    {
        public const string CLIENT_NAME = "Pilot";

        /// <summary>
        /// Mounts the local cache folder given as the first argument as the virtual drive, and
        /// unmounts it on Enter. Exits 1 when the mount failed.
        /// </summary>
        public static int Main(string[] args)
        {
            BasicConfigurator.Configure();
            // Switches begin with a dash and are skipped; for example, the arguments
            // -logvirtualdrive and C:\Cache give C:\Cache.
            var cachePath = args.FirstOrDefault(x => !x.StartsWith("-", StringComparison.Ordinal));
            if (cachePath == null || !Directory.Exists(cachePath))
            {
                Console.Error.WriteLine("Usage: Welletec.Pilot <local cache folder> [-logvirtualdrive]");
                return 2;
            }
            // The context gets the full path, so a relative argument is resolved once against the
            // current directory.
            using (var context = new VirtualFileSystemContext(CLIENT_NAME, Path.GetFullPath(cachePath), new AppSettingsProvider(ConfigurationManager.AppSettings)))
            {
                var fileSystem = new FspVirtualFileSystemFactory().CreateVirtualFileSystem();
                fileSystem.Mount(context);
                // The context is still disposed on this early return, because the return happens
                // inside the using block.
                if (!fileSystem.IsMounted)
                    return 1;
                Console.WriteLine($"{context.LocalCachePath} is mounted on {fileSystem.MountPoint}:. Press Enter to unmount.");
                Console.ReadLine();
                fileSystem.Unmount();
                (fileSystem as IDisposable)?.Dispose();
                Console.WriteLine($"Unmounted {context.LocalCachePath}.");
            }
            return 0;
        }
    }
}

using System;
using System.Linq;

namespace Welletec.Pilot.Common
{
    public static class CommandLineArgs
    {
        /// <summary>
        /// The -logvirtualdrive switch: logs every drive operation and turns on the driver debug log.
        /// </summary>
        public static bool LogVirtualDrive { get; } =
            Environment.GetCommandLineArgs().Contains("-logvirtualdrive", StringComparer.OrdinalIgnoreCase);
    }
}

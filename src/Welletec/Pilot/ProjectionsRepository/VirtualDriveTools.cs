using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welletec.Pilot.Common;

namespace Welletec.Pilot.ProjectionsRepository
{
    public static class VirtualDriveTools
    {
        public const string DRIVE_LETTER_SETTING = "VirtualDriveLetter";

        /// <summary>
        /// The letters from A to Z that no drive of this machine uses.
        /// </summary>
        public static IEnumerable<char> GetAllAvailableDriveLetters()
        {
            var used = DriveInfo.GetDrives().Select(x => char.ToUpperInvariant(x.Name[0])).ToList();
            return Enumerable.Range('A', 26).Select(x => (char)x).Where(x => !used.Contains(x)).ToList();
        }

        /// <summary>
        /// The configured letter first when it is free, then the other free letters from Z down.
        /// </summary>
        public static IEnumerable<char> GetDriveLettersToMount(ISettingsProvider settings)
        {
            var available = GetAllAvailableDriveLetters().Reverse().ToList();
            var configured = settings.GetValue(DRIVE_LETTER_SETTING)?.Trim().ToUpperInvariant();
            if (!string.IsNullOrEmpty(configured) && available.Remove(configured[0]))
            {
                available.Insert(0, configured[0]);
            }
            return available;
        }
    }
}

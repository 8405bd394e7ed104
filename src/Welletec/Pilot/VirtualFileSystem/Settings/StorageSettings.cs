/*
 * Reads the prohibited file extensions from settings once, then checks an extension against them,
 * ignoring case and leading dots on both sides.
 */
using System;
using System.Linq;
using Welletec.Pilot.Common;

namespace Welletec.Pilot.VirtualFileSystem.Settings
{
    public class StorageSettings : IStorageSettings
    {
        public const string PROHIBITED_FILE_TYPES_SETTING = "ProhibitedFileTypes";

        private readonly string[] _prohibitedFileTypes;

        /// <summary>
        /// The setting lists extensions separated by ";" or ",", with or without the dot.
        /// </summary>
        public StorageSettings(ISettingsProvider settings)
        {
            // Example: " .exe; BAT,,." splits into " .exe", " BAT" and ".", which become "exe",
            // "BAT" and an empty entry that is dropped; a missing setting gives an empty list, so
            // nothing is prohibited.
            _prohibitedFileTypes = (settings.GetValue(PROHIBITED_FILE_TYPES_SETTING) ?? string.Empty)
                .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().TrimStart('.'))
                .Where(x => x.Length > 0)
                .ToArray();
        }

        public bool IsFileTypeProhibited(string extension)
        {
            var type = (extension ?? string.Empty).TrimStart('.');
            return type.Length > 0 && _prohibitedFileTypes.Contains(type, StringComparer.OrdinalIgnoreCase);
        }
    }
}

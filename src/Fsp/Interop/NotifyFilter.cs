/*
 * Bit flags choosing which kinds of change a notification covers; members combine with bitwise OR,
 * and None, zero, chooses nothing.
 */
using System;

namespace Fsp.Interop
{
    [Flags]
    public enum NotifyFilter : uint
    {
        None = 0,
        ChangeFileName = 0x00000001,
        ChangeDirName = 0x00000002,
        /// <summary>
        /// Example: 0x1 | 0x2 gives 0x3, covering both file-name and directory-name changes.
        /// </summary>
        ChangeName = (ChangeFileName | ChangeDirName),
        ChangeAttributes = 0x00000004,
        ChangeSize = 0x00000008,
        ChangeLastWrite = 0x00000010,
        ChangeLastAccess = 0x00000020,
        ChangeCreation = 0x00000040,
        ChangeEa = 0x00000080,
        ChangeSecurity = 0x00000100,
        ChangeStreamName = 0x00000200,
        ChangeStreamSize = 0x00000400,
        ChangeStreamWrite = 0x00000800,
    }
}

using System;

namespace Welletec.Pilot.VirtualFileSystem
{
    /// <summary>
    /// Editors' helper files: names starting with "~" or ending in ".tmp".
    /// </summary>
    public class TempFileDetector : ITempFileDetector
    {
        public bool IsTempFile(string name)
        {
            return name.StartsWith("~", StringComparison.Ordinal) || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
        }
    }
}

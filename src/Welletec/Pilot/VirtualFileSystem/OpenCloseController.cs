/*
 * Counts open data handles per project item, so that only the first open and the final close of an
 * item are logged. Each OnOpened must be matched by one OnClosed for the same item.
 */
using System.Collections.Generic;
using Welletec.Pilot.VirtualFileSystem.ProjectItems;
using log4net;

namespace Welletec.Pilot.VirtualFileSystem
{
    /// <summary>
    /// Logs a file opened for its data, and its close once the last handle opened for its data
    /// is closed.
    /// </summary>
    public class OpenCloseController : IOpenCloseController
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(OpenCloseController));

        /// <summary>
        /// Holds counts only for items with at least one handle. An item is removed at its last
        /// close rather than kept at zero.
        /// </summary>
        private readonly Dictionary<ProjectItem, int> _opened = new Dictionary<ProjectItem, int>();

        public void OnOpened(ProjectItem projectItem)
        {
            // A missing key leaves handles at zero, so the first open stores 1 and is the only one
            // logged.
            _opened.TryGetValue(projectItem, out var handles);
            _opened[projectItem] = handles + 1;
            if (handles == 0)
            {
                Logger.InfoFormat("Opened {0}", projectItem.FullPath);
            }
        }

        public void OnClosed(ProjectItem projectItem)
        {
            // A close for an item that was never counted, or was already removed, is ignored and
            // logs nothing.
            if (!_opened.TryGetValue(projectItem, out var handles))
            {
                return;
            }
            if (handles > 1)
            {
                _opened[projectItem] = handles - 1;
                return;
            }
            _opened.Remove(projectItem);
            Logger.InfoFormat("Closed {0}", projectItem.FullPath);
        }
    }
}

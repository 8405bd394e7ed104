using System.Collections.Generic;
using Welletec.Pilot.VirtualFileSystem.ProjectItems;
using log4net;

namespace Welletec.Pilot.VirtualFileSystem
{
    /// <summary>
    /// Logs a file opened for its data, and its close once the last handle on it is closed.
    /// </summary>
    public class OpenCloseController : IOpenCloseController
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(OpenCloseController));

        private readonly HashSet<ProjectItem> _opened = new HashSet<ProjectItem>();

        public void OnOpened(ProjectItem projectItem)
        {
            if (_opened.Add(projectItem))
            {
                Logger.InfoFormat("Opened {0}", projectItem.FullPath);
            }
        }

        public void OnClosed(ProjectItem projectItem)
        {
            if (!projectItem.IsOpened && _opened.Remove(projectItem))
            {
                Logger.InfoFormat("Closed {0}", projectItem.FullPath);
            }
        }
    }
}

/*
 * Keeps the listeners and the set of files written since the drive's last write report. Items send
 * each change through Raise, which copies the listener list under its lock and calls every
 * listener outside it. RememberWrite adds a file to the set at most once, so several writes to one
 * file between two reports give a single edit notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welletec.Pilot.VirtualFileSystem.ProjectItems
{
    /// <summary>
    /// Hands the items' changes on to the listeners. A write is told once the drive reports it,
    /// for the files that demanded write access since the last one.
    /// </summary>
    public class ProjectItemStateNotifier : IProjectItemStateNotifier, IVirtualDriveListener
    {
        private readonly List<IProjectItemStateListener> _listeners = new List<IProjectItemStateListener>();
        private readonly HashSet<ProjectItem> _written = new HashSet<ProjectItem>();

        public void AddItemStateListener(IProjectItemStateListener listener)
        {
            lock (_listeners)
            {
                _listeners.Add(listener);
            }
        }

        public void OnWrite()
        {
            ProjectItem[] written;
            lock (_written)
            {
                // Copying and clearing the set under one lock means that a file remembered while
                // the edits are being raised waits for the next OnWrite and is not lost.
                written = _written.ToArray();
                _written.Clear();
            }
            foreach (var projectItem in written)
            {
                // Each item raises the edit through its own Notifier, with its current path and
                // state.
                projectItem.RaiseEdited();
            }
        }

        internal void RememberWrite(ProjectItem projectItem)
        {
            lock (_written)
            {
                _written.Add(projectItem);
            }
        }

        internal void Raise(Action<IProjectItemStateListener> notice)
        {
            IProjectItemStateListener[] listeners;
            lock (_listeners)
            {
                // Working from a snapshot lets a listener add listeners while it is being called;
                // a listener added this way first hears the next change.
                listeners = _listeners.ToArray();
            }
            foreach (var listener in listeners)
            {
                notice(listener);
            }
        }
    }
}

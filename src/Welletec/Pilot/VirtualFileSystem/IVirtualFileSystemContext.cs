/*
 * Bundles the names, settings, controllers, queues and listeners that IVirtualFileSystem.Mount
 * receives. Program builds one of these, mounts it, and disposes it after unmounting.
 */
using System.Collections.Generic;
using Welletec.Pilot.Common;
using Welletec.Pilot.Core;
using Welletec.Pilot.VirtualFileSystem.ProjectItems;
using Welletec.Pilot.VirtualFileSystem.Queues;
using Welletec.Pilot.VirtualFileSystem.Settings;

namespace Welletec.Pilot.VirtualFileSystem
{
    /// <summary>
    /// Everything the virtual drive reads from the client.
    /// </summary>
    public interface IVirtualFileSystemContext
    {
        string ClientName { get; }
        /// <summary>
        /// Program passes the full path of the folder it was given.
        /// </summary>
        string LocalCachePath { get; }
        ClientFeatures ClientFeatures { get; }
        /// <summary>
        /// Resolves drive paths to items and checks access before any change is made.
        /// </summary>
        IProjectItemsController Controller { get; }
        IOpenedFilesMonitorController OpenedFilesMonitor { get; }
        IDeleteQueue DeleteQueue { get; }
        ITempFileDetector TempFileDetector { get; }
        IVirtualDriveListener VirtualDriveListener { get; }
        IStorageSettings StorageSettings { get; }
        /// <summary>
        /// Each controller is told about every opened and every closed handle on an item's data.
        /// </summary>
        IEnumerable<IOpenCloseController> OpenCloseControllers { get; }
        IContextThreadDispatcher StorageDispatcher { get; }
        IPrioritizedQueue Queue { get; }
        /// <summary>
        /// Program backs this with App.config's appSettings.
        /// </summary>
        ISettingsProvider SettingsProvider { get; }
        IProjectItemStateNotifier StateChangedNotifier { get; }
        IExceptionListener ExceptionListener { get; }
    }
}

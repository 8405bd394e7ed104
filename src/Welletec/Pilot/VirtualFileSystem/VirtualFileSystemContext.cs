/*
 * Creates and holds the services a mounted drive uses over one local cache folder. The constructor
 * builds them in dependency order: one notifier instance is exposed both as StateChangedNotifier
 * and as VirtualDriveListener and is also handed to the project items controller, along with the
 * same temp file detector, delete queue and opened-files monitor the context exposes, so the
 * controller and the context's other users share those objects. The context owns one
 * PrioritizedQueue and its thread.
 */
using System;
using System.Collections.Generic;
using Welletec.Pilot.Common;
using Welletec.Pilot.Core;
using Welletec.Pilot.VirtualFileSystem.ProjectItems;
using Welletec.Pilot.VirtualFileSystem.Queues;
using Welletec.Pilot.VirtualFileSystem.Settings;

namespace Welletec.Pilot.VirtualFileSystem
{
    /// <summary>
    /// The client's services over the local cache folder, as the virtual drive reads them.
    /// </summary>
    public class VirtualFileSystemContext : IVirtualFileSystemContext, IDisposable
    {
        public const string CLIENT_FEATURES_SETTING = "ClientFeatures";

        /// <summary>
        /// Built with the context, so the queue's background thread is already running when the
        /// constructor body starts.
        /// </summary>
        private readonly PrioritizedQueue _queue = new PrioritizedQueue();

        public VirtualFileSystemContext(string clientName, string localCachePath, ISettingsProvider settingsProvider)
        {
            ClientName = clientName;
            LocalCachePath = localCachePath;
            SettingsProvider = settingsProvider;
            // An unset or unparsable value leaves the enum's default, because TryParse sets its
            // out value to default on failure and the result is not checked; case is ignored.
            Enum.TryParse(settingsProvider.GetValue(CLIENT_FEATURES_SETTING), true, out ClientFeatures clientFeatures);
            ClientFeatures = clientFeatures;
            var notifier = new ProjectItemStateNotifier();
            StateChangedNotifier = notifier;
            VirtualDriveListener = notifier;
            TempFileDetector = new TempFileDetector();
            DeleteQueue = new DeleteQueue();
            OpenedFilesMonitor = new OpenedFilesMonitor();
            Controller = new ProjectItemsController(localCachePath, notifier, TempFileDetector, DeleteQueue, OpenedFilesMonitor);
            StorageSettings = new StorageSettings(settingsProvider);
            OpenCloseControllers = new IOpenCloseController[] { new OpenCloseController() };
            ExceptionListener = new ExceptionListener();
        }

        public string ClientName { get; }
        public string LocalCachePath { get; }
        public ClientFeatures ClientFeatures { get; }
        public IProjectItemsController Controller { get; }
        public IOpenedFilesMonitorController OpenedFilesMonitor { get; }
        public IDeleteQueue DeleteQueue { get; }
        public ITempFileDetector TempFileDetector { get; }
        public IVirtualDriveListener VirtualDriveListener { get; }
        public IStorageSettings StorageSettings { get; }
        public IEnumerable<IOpenCloseController> OpenCloseControllers { get; }
        public IContextThreadDispatcher StorageDispatcher => null;
        public IPrioritizedQueue Queue => _queue;
        public ISettingsProvider SettingsProvider { get; }
        public IProjectItemStateNotifier StateChangedNotifier { get; }
        public IExceptionListener ExceptionListener { get; }

        public void Dispose()
        {
            // Only the queue is released; its thread stops after the actions already queued have
            // run.
            _queue.Dispose();
        }
    }
}

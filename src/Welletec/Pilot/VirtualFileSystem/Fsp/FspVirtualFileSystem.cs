/*
 * Builds a virtual drive from the services in a context, mounts it and later removes it. Mount
 * creates the mounter, builds the drive, mounts it, then attaches a change notifier to the mounter
 * and registers that notifier for item state changes. Exceptions go to the context's exception
 * listener instead of propagating, so a failure after the mounter exists leaves _mounter set while
 * _changeNotifier may still be null. Unmount and Dispose both release the notifier before the
 * mounter.
 */
using System;

namespace Welletec.Pilot.VirtualFileSystem.Fsp
{
    public class FspVirtualFileSystem : IVirtualFileSystem, IDisposable
    {
        private FspMounter _mounter;
        private FspChangeNotifier _changeNotifier;

        /// <summary>
        /// True only when a mounter exists and its drive letter turns into a non-empty string.
        /// </summary>
        public bool IsMounted => !string.IsNullOrEmpty(MountPoint);

        public string MountPoint => _mounter?.DriveLetter?.ToString();

        public void Mount(IVirtualFileSystemContext context)
        {
            try
            {
                _mounter = new FspMounter(context.ClientName);
                var virtualDrive = new FspVirtualDrive(context.Controller, context.OpenedFilesMonitor, context.DeleteQueue, context.TempFileDetector,
                    context.VirtualDriveListener, context.StorageSettings, context.OpenCloseControllers, context.ClientFeatures, context.StorageDispatcher,
                    context.Queue, context.LocalCachePath);
                _mounter.Mount(virtualDrive, context.SettingsProvider);
                _changeNotifier = new FspChangeNotifier(_mounter);
                context.StateChangedNotifier.AddItemStateListener(_changeNotifier);
            }
            catch (Exception e)
            {
                context.ExceptionListener.HandleError(e);
            }
        }

        public void Unmount()
        {
            _changeNotifier?.Dispose();
            _mounter?.Unmount();
        }

        public void Dispose()
        {
            _changeNotifier?.Dispose();
            // Clearing both fields makes a second Dispose, or a later Unmount, do nothing.
            _changeNotifier = null;
            _mounter?.Dispose();
            _mounter = null;
        }
    }
}

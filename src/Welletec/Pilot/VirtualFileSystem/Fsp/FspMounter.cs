/*
 * Mounts a FspVirtualDrive through a WinFsp FileSystemHost, unmounts it, and forwards change
 * notifications to it. Mount first checks that WinFsp loads, then tries the configured drive
 * letters in turn until one mounts. The host, drive and letter are guarded by _lock and are set
 * together by Mount and cleared together by Unmount. Notify, as FspChangeNotifier calls it from
 * its thread, works only while a host is mounted and returns false otherwise, so notifications
 * after Unmount are dropped. Dispose just unmounts.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Welletec.Pilot.Common;
using Welletec.Pilot.ProjectionsRepository;
using Welletec.Pilot.VirtualFileSystem.ShellServer;
using Welletec.Pilot.VisualElements.Tools;
using Fsp;
using Fsp.Interop;
using log4net;

namespace Welletec.Pilot.VirtualFileSystem.Fsp
{
    internal class FspMounter : IDisposable
    {
        /// <summary>
        /// NTSTATUS that NotifyBegin returns when it cannot take the notification context without
        /// waiting; Notify retries on this status only.
        /// </summary>
        private const int STATUS_CANT_WAIT = unchecked((int)0xC00000D8);
        private const string DEBUG_LOG_FILE_NAME = "fsp-debug.log";
        /// <summary>
        /// Mask passed to Mount that enables all WinFsp debug log categories; 0 leaves them off.
        /// </summary>
        private const uint ALL_DEBUG_LOGS = 0xFFFFFFFF;

        // попыток получить контекст уведомления, пока его удерживают rename-операции
        private const int NOTIFY_ATTEMPTS = 20;

        private static readonly ILog Logger = LogManager.GetLogger(typeof(FspMounter));
        /// <summary>
        /// Pause between attempts; with NOTIFY_ATTEMPTS = 20, Notify spends about 1 second sleeping
        /// before it gives up.
        /// </summary>
        private static readonly TimeSpan NotifyRetryDelay = TimeSpan.FromMilliseconds(50);

        private readonly string _clientName;

        private FileSystemHost _host;
        private FspVirtualDrive _drive;
        private char? _driveLetter;
        /// <summary>
        /// Guards _host, _drive and _driveLetter; Mount, Unmount and each Notify attempt read or
        /// change them only while holding it.
        /// </summary>
        private readonly object _lock = new object();

        public FspMounter(string clientName)
        {
            _clientName = clientName;
        }

        public char? DriveLetter => _driveLetter;

        public void Mount(FspVirtualDrive drive, ISettingsProvider settingsProvider)
        {
            EnsureFspInstalled();
            // The debug log is set up outside the lock; if setup fails the mask stays 0 and the
            // drive mounts without debug logging.
            var debugLogs = CommandLineArgs.LogVirtualDrive ? EnableDebugLog() : 0;
            lock (_lock)
            {
                // A second Mount without Unmount is rejected rather than replacing the live host.
                if (_host != null)
                    throw new InvalidOperationException("Virtual drive is already mounted");

                foreach (var letter in VirtualDriveTools.GetDriveLettersToMount(settingsProvider))
                {
                    // A fresh host is created for each letter, because a host whose Mount failed
                    // is disposed below.
                    var host = CreateHost(drive);
                    var status = host.Mount(letter + ":", null, false, debugLogs);
                    if (status == FileSystemBase.STATUS_SUCCESS)
                    {
                        _host = host;
                        _drive = drive;
                        _driveLetter = letter;
                        Logger.InfoFormat("Fsp {0} virtual drive '{1}' mounted to {2}:", FileSystemHost.Version(), _clientName, letter);
                        return;
                    }
                    host.Dispose();

                    // If the letter still shows as free, the failure has another cause and is
                    // thrown; if the letter was taken meanwhile, the loop moves on to the next
                    // letter.
                    if (VirtualDriveTools.GetAllAvailableDriveLetters().Contains(letter))
                    {
                        throw new IOException($"Unable to mount Fsp virtual drive to {letter}: (NTSTATUS 0x{status:X8})",
                            new Win32Exception((int)FileSystemBase.Win32FromNtStatus(status)));
                    }
                    Logger.WarnFormat("Drive {0}: was taken while mounting Fsp virtual drive (NTSTATUS 0x{1:X8})", letter, status);
                }
            }
            // Reached when the letter list is empty or every letter was taken during its attempt.
            throw new DriveNotFoundException("No drives available!");
        }

        public void Unmount()
        {
            char? driveLetter;
            FileSystemHost host;
            FspVirtualDrive drive;
            lock (_lock)
            {
                // All three fields are read and cleared under one lock, so Notify sees no host
                // from here on and a repeated Unmount returns at the null check.
                host = _host;
                drive = _drive;
                driveLetter = _driveLetter;
                _host = null;
                _drive = null;
                _driveLetter = null;
            }
            if (host == null)
                return;

            if (driveLetter.HasValue)
            {
                // Explorer windows on the drive are closed first; a failure there is only logged
                // and does not stop the unmount.
                RunSafe(() => Explorer.Close(new DriveInfo(driveLetter.Value.ToString()).Name));
            }

            drive.Stop();
            // IsQueueThread tells whether this call runs on the drive's operation thread; in that
            // case the unmount goes to a background thread and this method returns without waiting
            // for it.
            if (drive.IsQueueThread)
            {
                // Unmount не должен вызываться из обработчика операций, иначе возникает взаимная блокировка
                new System.Threading.Thread(() => RunSafe(host.Unmount)) { IsBackground = true, Name = "Fsp unmount thread" }.Start();
            }
            else
            {
                host.Unmount();
            }
            Logger.InfoFormat("Fsp virtual drive '{0}' unmounted", _clientName);
        }

        public void Dispose()
        {
            Unmount();
        }

        public bool Notify(NotifyInfo[] notifications)
        {
            // Each attempt holds _lock only around NotifyBegin and Notify; the sleep happens
            // outside it, so Mount and Unmount are not held up by retries.
            for (var i = 0; i < NOTIFY_ATTEMPTS; i++)
            {
                lock (_lock)
                {
                    if (_host == null)
                        return false;

                    // Timeout 0 makes NotifyBegin return at once instead of blocking while the
                    // lock is held.
                    var begin = _host.NotifyBegin(0);
                    if (begin == FileSystemBase.STATUS_SUCCESS)
                    {
                        int status;
                        try
                        {
                            status = _host.Notify(notifications);
                        }
                        finally
                        {
                            // NotifyEnd runs even if Notify throws, so the context taken by a
                            // successful NotifyBegin is always released.
                            _host.NotifyEnd();
                        }
                        if (status != FileSystemBase.STATUS_SUCCESS)
                        {
                            Logger.WarnFormat("Fsp change notification failed (NTSTATUS 0x{0:X8})", status);
                        }
                        return status == FileSystemBase.STATUS_SUCCESS;
                    }
                    // Any status other than success or STATUS_CANT_WAIT ends the attempts at once.
                    if (begin != STATUS_CANT_WAIT)
                    {
                        Logger.WarnFormat("Unable to begin Fsp change notification (NTSTATUS 0x{0:X8})", begin);
                        return false;
                    }
                }
                System.Threading.Thread.Sleep(NotifyRetryDelay);
            }
            Logger.Warn("Fsp change notification skipped: rename operations did not complete in time");
            return false;
        }

        private FileSystemHost CreateHost(FspVirtualDrive drive)
        {
            // A 4096-byte sector with one sector per allocation unit gives 4096-byte clusters, and
            // names are found case-insensitively but kept as typed. The serial number is the
            // current local time in milliseconds truncated to 32 bits, so each host gets a
            // time-based value.
            return new FileSystemHost(drive)
            {
                SectorSize = 4096,
                SectorsPerAllocationUnit = 1,
                MaxComponentLength = 255,
                // метаданные не кэшируются
                FileInfoTimeout = 0,
                CaseSensitiveSearch = false,
                CasePreservedNames = true,
                UnicodeOnDisk = true,
                PersistentAcls = true,
                PostCleanupWhenModifiedOnly = true,
                FlushAndPurgeOnCleanup = true,
                SupportsPosixUnlinkRename = true,
                PassQueryDirectoryPattern = false,
                FileSystemName = ShellClientConstants.GetDriveFormat(_clientName),
                VolumeCreationTime = (ulong)DateTime.Now.ToFileTimeUtc(),
                VolumeSerialNumber = (uint)(DateTime.Now.Ticks / 10000L)
            };
        }

        private static uint EnableDebugLog()
        {
            try
            {
                var folder = SpecialDirectoryProvider.GetLogFolder();
                // The log folder is created if absent, because WinFsp receives only a file path
                // inside it.
                Directory.CreateDirectory(folder);
                var fileName = Path.Combine(folder, DEBUG_LOG_FILE_NAME);
                var status = FileSystemHost.SetDebugLogFile(fileName);
                if (status != FileSystemBase.STATUS_SUCCESS)
                {
                    Logger.WarnFormat("Unable to enable Fsp debug log {0} (NTSTATUS 0x{1:X8})", fileName, status);
                    return 0;
                }
                Logger.InfoFormat("Fsp debug log: {0}", fileName);
                // The mask is non-zero only after SetDebugLogFile succeeds; every failure path
                // returns 0.
                return ALL_DEBUG_LOGS;
            }
            catch (Exception ex)
            {
                Logger.Warn("Unable to enable Fsp debug log", ex);
                return 0;
            }
        }

        private static void EnsureFspInstalled()
        {
            try
            {
                // The call itself is the check: a failure to load WinFsp surfaces as one of the
                // exceptions caught below.
                FileSystemHost.Version();
            }
            catch (Exception ex) when (ex is TypeInitializationException || ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // A TypeInitializationException is unwrapped to its inner cause when it has one.
                // For example, a TypeLoadException inside it leads to FspIsOutdatedException, and
                // a DllNotFoundException leads to FspIsNotInstalledException.
                var error = ex is TypeInitializationException ? ex.InnerException ?? ex : ex;
                Logger.Error("Unable to load Fsp", ex);
                // The exact type is compared, so an EntryPointNotFoundException, which derives
                // from TypeLoadException, is reported as not installed.
                if (error.GetType() == typeof(TypeLoadException))
                {
                    // установленная версия Fsp устарела
                    throw new FspIsOutdatedException(error);
                }
                throw new FspIsNotInstalledException(error);
            }
        }

        /// <summary>
        /// Runs an optional step and logs any exception as a warning instead of passing it on.
        /// </summary>
        private static void RunSafe(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex);
            }
        }
    }
}

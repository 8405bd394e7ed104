/*
 * Finds the access a caller requested when creating or opening a file, rather than the access
 * already granted. It reads the current WinFsp operation context through the native library built
 * for the process architecture. DesiredAccess is taken from that context only for Create requests,
 * and generic rights are then mapped to file-specific ones. Whenever the context cannot be read,
 * the granted access passed in is returned unchanged.
 */
using System;
using System.Runtime.InteropServices;
using log4net;

namespace Welletec.Pilot.VirtualFileSystem.Fsp
{
    internal static class FspOperationContext
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(FspOperationContext));

        /// <summary>
        /// Offsets of the request kind and of the Create DesiredAccess field inside the request
        /// that the context points to; the reads depend on them matching the native layout.
        /// </summary>
        private const int KIND_OFFSET = 4;
        private const int CREATE_DESIRED_ACCESS_OFFSET = 48;
        private const int FSP_FSCTL_TRANSACT_CREATE_KIND = 1;

        private const uint MAXIMUM_ALLOWED = 0x02000000;
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint GENERIC_EXECUTE = 0x20000000;
        private const uint GENERIC_ALL = 0x10000000;

        private const uint FILE_GENERIC_READ = 0x00120089;
        private const uint FILE_GENERIC_WRITE = 0x00120116;
        private const uint FILE_GENERIC_EXECUTE = 0x001200A0;
        private const uint FILE_ALL_ACCESS = 0x001F01FF;

        /// <summary>
        /// There is one import per WinFsp DLL; only the one for the running architecture is called,
        /// so the others are never loaded.
        /// </summary>
        [DllImport("winfsp-x64.dll", EntryPoint = "FspFileSystemGetOperationContext")]
        private static extern IntPtr GetOperationContextX64();

        [DllImport("winfsp-x86.dll", EntryPoint = "FspFileSystemGetOperationContext")]
        private static extern IntPtr GetOperationContextX86();

        [DllImport("winfsp-a64.dll", EntryPoint = "FspFileSystemGetOperationContext")]
        private static extern IntPtr GetOperationContextA64();

        // запрошенный доступ берется из DesiredAccess контекста операции Create
        public static uint GetRequestedAccess(uint grantedAccess)
        {
            var desiredAccess = TryGetDesiredAccess();
            if (!desiredAccess.HasValue)
                return grantedAccess;

            // MAXIMUM_ALLOWED is removed before mapping. For example, 0x82000000 (GENERIC_READ |
            // MAXIMUM_ALLOWED) becomes 0x80000000 and then FILE_GENERIC_READ, 0x00120089.
            return MapGenericAccess(desiredAccess.Value & ~MAXIMUM_ALLOWED);
        }

        /// <summary>
        /// Set after the first load failure, so later calls return the granted access without
        /// retrying the native call.
        /// </summary>
        private static volatile bool _isUnavailable;

        private static uint? TryGetDesiredAccess()
        {
            if (_isUnavailable)
                return null;
            try
            {
                var context = GetOperationContext();
                if (context == IntPtr.Zero)
                    return null;
                // The context's first field points to the request; a null request, or one that is
                // not a Create, yields null.
                var operationContext = Marshal.ReadIntPtr(context);
                if (operationContext == IntPtr.Zero ||
                    Marshal.ReadInt32(operationContext, KIND_OFFSET) != FSP_FSCTL_TRANSACT_CREATE_KIND)
                    return null;

                // The signed read is cast back to uint, so high bits such as GENERIC_READ are
                // kept.
                return (uint)Marshal.ReadInt32(operationContext, CREATE_DESIRED_ACCESS_OFFSET);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is BadImageFormatException)
            {
                _isUnavailable = true;
                Logger.Warn("Unable to read Fsp operation context, granted access is used instead of requested", ex);
                return null;
            }
        }

        private static uint MapGenericAccess(uint access)
        {
            // Generic bits are cleared and replaced by their file rights, while all other bits
            // pass through; for example, GENERIC_WRITE plus bit 0x1 gives 0x00120117.
            var mapped = access & ~(GENERIC_READ | GENERIC_WRITE | GENERIC_EXECUTE | GENERIC_ALL);
            if ((access & GENERIC_READ) != 0)
                mapped |= FILE_GENERIC_READ;
            if ((access & GENERIC_WRITE) != 0)
                mapped |= FILE_GENERIC_WRITE;
            if ((access & GENERIC_EXECUTE) != 0)
                mapped |= FILE_GENERIC_EXECUTE;
            if ((access & GENERIC_ALL) != 0)
                mapped |= FILE_ALL_ACCESS;
            return mapped;
        }

        private static IntPtr GetOperationContext()
        {
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.X64:
                    return GetOperationContextX64();
                case Architecture.X86:
                    return GetOperationContextX86();
                case Architecture.Arm64:
                    return GetOperationContextA64();
                default:
                    // Other architectures get no context, so GetRequestedAccess falls back to the
                    // granted access.
                    return IntPtr.Zero;
            }
        }
    }
}

/*
 * Exception for a WinFsp library that cannot be loaded. FspMounter.EnsureFspInstalled throws it
 * with the load error as the inner exception, and its message is copied.
 */
using System;
using System.Runtime.Serialization;

namespace Welletec.Pilot.VirtualFileSystem.Fsp
{
    [Serializable]
    public class FspIsNotInstalledException : Exception
    {
        public FspIsNotInstalledException()
        {
        }

        public FspIsNotInstalledException(Exception inner) : base(inner?.Message, inner)
        {
        }

        protected FspIsNotInstalledException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

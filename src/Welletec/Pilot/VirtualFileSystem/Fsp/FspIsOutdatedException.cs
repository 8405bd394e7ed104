/*
 * Exception for an outdated WinFsp installation. FspMounter.EnsureFspInstalled throws it when
 * loading fails with a TypeLoadException, wrapping that error and copying its message.
 */
using System;
using System.Runtime.Serialization;

namespace Welletec.Pilot.VirtualFileSystem.Fsp
{
    [Serializable]
    public class FspIsOutdatedException : Exception
    {
        public FspIsOutdatedException()
        {
        }

        public FspIsOutdatedException(Exception inner) : base(inner?.Message, inner)
        {
        }

        protected FspIsOutdatedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

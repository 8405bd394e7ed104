/*
 * Receives exceptions for reporting; the context hands one to the drive.
 */
using System;

namespace Welletec.Pilot.Core
{
    public interface IExceptionListener
    {
        void HandleError(Exception exception);
    }
}

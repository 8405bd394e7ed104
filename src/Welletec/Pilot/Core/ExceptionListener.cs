/*
 * Reports each exception it receives by writing it to the log4net log at error level, with the
 * exception's message as the log text.
 */
using System;
using log4net;

namespace Welletec.Pilot.Core
{
    public class ExceptionListener : IExceptionListener
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ExceptionListener));

        public void HandleError(Exception exception)
        {
            Logger.Error(exception.Message, exception);
        }
    }
}

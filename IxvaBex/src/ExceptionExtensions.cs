using System;
using System.ComponentModel;
using System.ServiceProcess;

namespace IxvaBex
{
    public static class ExceptionExtensions
    {
        const int ERROR_ACCESS_DENIED = 5;
        const int ERROR_SERVICE_NOT_ACTIVE = 1062;

        public static void LogBacktrace(this Exception e)
        {
            TORVOTIADebug.Error(e.ToString());
        }

        /// <summary>
        /// An access-denied error from Win32 (as ServiceController wraps it) or from the registry
        /// and file system.
        /// </summary>
        public static bool isAccessDenied(this Exception e)
        {
            for (; e != null; e = e.InnerException)
            {
                if (e is UnauthorizedAccessException || e is System.Security.SecurityException)
                    return true;
                if (e is Win32Exception w && w.NativeErrorCode == ERROR_ACCESS_DENIED)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// ServiceController.Stop's error for a service that is not running.
        /// </summary>
        public static bool isServiceAlreadyStopped(this Exception e)
        {
            return e is InvalidOperationException && e.InnerException is Win32Exception w
                && w.NativeErrorCode == ERROR_SERVICE_NOT_ACTIVE;
        }

        /// <summary>
        /// The messages of the exception and of its inner exceptions, one a line.
        /// </summary>
        public static string GetMessageRecursive(this Exception e)
        {
            string message = e.Message;
            for (e = e.InnerException; e != null; e = e.InnerException)
                message += Environment.NewLine + e.Message;
            return message;
        }
    }
}

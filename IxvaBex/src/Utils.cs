using System;
using System.Diagnostics;

namespace IxvaBex
{
    public static class Utils
    {
        /// <summary>
        /// Runs the action. With no debugger attached, what it throws is logged under the context
        /// and dropped; under a debugger it is left to break there.
        /// </summary>
        public static void NoTryInDebugger(Action action, string context)
        {
            NoTryInDebuggerWithResult(() => { action(); return true; }, context, false);
        }

        public static T NoTryInDebuggerWithResult<T>(Func<T> func, string context, T defaultValue)
        {
            if (Debugger.IsAttached)
                return func();
            try
            {
                return func();
            }
            catch (Exception e)
            {
                TORVOTIADebug.Error(context + " " + e);
                return defaultValue;
            }
        }
    }
}

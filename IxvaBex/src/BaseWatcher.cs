/*
 * Wraps a FileSystemWatcher so each change event runs the handler on the UI dispatcher with the
 * watcher paused. The static IgnoreEvents flag is shared by every instance, and while it is set,
 * events are dropped.
 */
using System;
using System.IO;

namespace IxvaBex
{
    class BaseWatcher
    {
        internal static bool IgnoreEvents { get; set; }

        protected FileSystemEventHandler actionDirChanged;
        protected FileSystemWatcher watcher;


        public bool Enabled
        {
            get
            {
                return watcher.EnableRaisingEvents;
            }
            set
            {
                watcher.EnableRaisingEvents = value;
            }
        }

        protected void ScheduleAction(object sender, FileSystemEventArgs e)
        {
            if (IgnoreEvents)
            {
                TORVOTIADebug.WriteLine(LogLevelEnum.debug, "Ignoring file change (expecting it has been caused by ths process itself)..");
                return;
            }

            // Invoke blocks until the handler finishes. Raising stays off while it runs, so file
            // writes made by the handler raise no new events.
            TrayGlobalGUI.instance.dispatcher.Invoke(new Action(() =>
            {
                watcher.EnableRaisingEvents = false;
                actionDirChanged(sender, e);
                watcher.EnableRaisingEvents = true;
            }));
        }
    }
}

/*
 * Watches a directory tree for files matching the ".*" filter and passes each creation or
 * last-write change on to BaseWatcher's ScheduleAction.
 */
using System.IO;

namespace IxvaBex
{
    class FileWatcher : BaseWatcher
    {
        internal FileWatcher(string strPath, FileSystemEventHandler anAction)
        {
            this.actionDirChanged = anAction;
            watcher = new FileSystemWatcher(strPath);
            // Unlike DirWatcher, subfolders are included, so matching files anywhere below strPath
            // are reported.
            watcher.IncludeSubdirectories = true;
            watcher.Filter = ".*";
            watcher.Changed += new FileSystemEventHandler(changed);
            watcher.Created += new FileSystemEventHandler(changed);
            watcher.EnableRaisingEvents = true;
            watcher.NotifyFilter = NotifyFilters.LastWrite;
        }

        private void changed(object sender, FileSystemEventArgs e)
        {
            TORVOTIADebug.WriteLine(LogLevelEnum.debug, "File system event: [" + e.ChangeType.ToString()
                + "] " + e.FullPath);
            // No event type is filtered here; every Created or Changed event is scheduled.
            this.ScheduleAction(sender, e);
        }
    }
}

/*
 * Watches one directory's direct entries and passes each rename, creation or deletion on to
 * BaseWatcher's ScheduleAction, while plain change events are logged and dropped.
 */
using System.IO;

namespace IxvaBex
{
    class DirWatcher : BaseWatcher
    {
        /// <summary>
        /// anAction is kept in actionDirChanged, and the watcher's events then flow through renamed
        /// or changed into ScheduleAction with the watcher's sender and event args.
        /// </summary>
        internal DirWatcher(string strPath, FileSystemEventHandler anAction)
        {
            this.actionDirChanged = anAction;
            watcher = new FileSystemWatcher(strPath);
            // Only entries directly inside strPath raise events, so changes inside subfolders are
            // not seen.
            watcher.IncludeSubdirectories = false;
            watcher.Filter = "";
            watcher.Renamed += new RenamedEventHandler(renamed);
            watcher.Deleted += new FileSystemEventHandler(changed);
            watcher.Created += new FileSystemEventHandler(changed);
            watcher.Changed += new FileSystemEventHandler(changed);
            watcher.EnableRaisingEvents = true;
            // File name and attribute changes are watched; attribute changes arrive as Changed
            // events, which changed then skips.
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Attributes;
        }

        private void renamed(object sender, RenamedEventArgs e)
        {
            TORVOTIADebug.WriteLine(LogLevelEnum.debug, "File system event: [" + e.ChangeType.ToString()
                + "] " + e.FullPath );
            // Renames are never filtered here, so every rename reaches ScheduleAction.
            this.ScheduleAction(sender, e);
        }
        private void changed(object sender, FileSystemEventArgs e)
        {
            TORVOTIADebug.WriteLine(LogLevelEnum.debug, "File system event: [" + e.ChangeType.ToString()
                + "] " + e.FullPath );
            // "Changed" events on the directory are ignored; only creations and deletions
            // schedule the action.
            if (e.ChangeType == WatcherChangeTypes.Changed) {
                TORVOTIADebug.WriteLine(LogLevelEnum.debug, "Skipping event: [" + e.ChangeType.ToString()
                    + "] " + e.FullPath );
                return;
            }
            this.ScheduleAction(sender, e);
        }
    }
}

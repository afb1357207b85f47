/*
 * Reports the files matching a glob in one folder, and in its subfolders when recursive, as
 * SOLNOTECFileEvent objects. Nothing is watched until Start, which builds a FileSystemWatcher and
 * routes its four change events to dispatch and its Error event to lost. dispatch fills in the
 * paths and names, gives every event to onEvent, then reports creations and renames onto a
 * matching name to onCreated, and deletions and renames away from a matching name to onDeleted.
 * Dispose drops the watcher.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Watches a folder for the files matching a glob coming, going, changing and being renamed
    /// </summary>
    public class SOLNOTECFileWatcher : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>
        /// onEvent receives every change, while onCreated and onDeleted receive only the ones that
        /// dispatch derives from it.
        /// </summary>
        public Action<SOLNOTECFileEvent> onEvent;
        public Action<SOLNOTECFileEvent> onCreated;
        public Action<SOLNOTECFileEvent> onDeleted;
        //
        // events were lost - look again
        //
        public Action onLost;

        private readonly string directory;
        private readonly string glob;
        private readonly bool recursive;

        private FileSystemWatcher watcher;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="glob"></param>
        /// <param name="recursive"></param>
        public SOLNOTECFileWatcher(string directory, string glob, bool recursive)
        {
            this.directory = directory;
            this.glob = glob;
            this.recursive = recursive;
        }

        /// <summary>
        /// 
        /// </summary>
        public void Start()
        {
            onConsole?.Invoke("SOLNOTECFileWatcher: Start() " + directory + glob);

            try
            {
                // The glob is also the watcher's own filter. If the watcher cannot be built, for
                // example because the folder is missing, the error goes to onException and watcher
                // stays null.
                watcher = new FileSystemWatcher(directory, glob) { IncludeSubdirectories = recursive };

                watcher.Created += (sender, e) => dispatch(SOLNOTECFileChange.Created, e.FullPath, e.Name, null, null);
                watcher.Deleted += (sender, e) => dispatch(SOLNOTECFileChange.Deleted, e.FullPath, e.Name, null, null);
                watcher.Changed += (sender, e) => dispatch(SOLNOTECFileChange.Changed, e.FullPath, e.Name, null, null);
                watcher.Renamed += (sender, e) => dispatch(SOLNOTECFileChange.Renamed, e.FullPath, e.Name, e.OldFullPath, e.OldName);
                // FileSystemWatcher raises Error when its buffer overflows and events are dropped,
                // so lost tells the owner to look again.
                watcher.Error += (sender, e) => lost(e.GetException());

                // Raising is switched on last, so that no event can arrive before all the handlers
                // are attached.
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECFileWatcher: Start() failed", e);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECFileWatcher: Dispose() " + directory + glob);

            try
            {
                // Dispose works without Start or after a failed Start, since watcher is then null.
                watcher?.Dispose();

                watcher = null;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECFileWatcher: Dispose() failed", e);
            }
        }

        //
        // true when the file name matches the glob - a rename is reported when either name does
        //
        private bool matches(string name)
        {
            // Turns the glob into an anchored, case-sensitive pattern: the glob is escaped, then
            // an escaped * becomes .* and an escaped ? becomes a single dot. For example "*.lic"
            // becomes ^.*\.lic$, which matches "a.lic" but not "a.lic.bak".
            return name != null && Regex.IsMatch(name, "^" + Regex.Escape(glob).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
        }

        private void dispatch(SOLNOTECFileChange change, string fullPath, string relativePath, string oldFullPath, string oldRelativePath)
        {
            // isDirectory is checked when the event is dispatched, so it is false for a path that
            // has already been deleted.
            var e = new SOLNOTECFileEvent
            {
                change = change,
                fullPath = fullPath,
                relativePath = relativePath,
                // written as the code's folder constants are, ending in '/'
                folder = Path.GetDirectoryName(fullPath).Replace('\\', '/') + "/",
                name = Path.GetFileName(fullPath),
                isDirectory = Directory.Exists(fullPath),
                oldFullPath = oldFullPath,
                oldRelativePath = oldRelativePath,
                oldName = oldFullPath == null ? null : Path.GetFileName(oldFullPath)
            };

            onConsole?.Invoke("SOLNOTECFileWatcher: " + e);

            try
            {
                // onEvent runs first. If it throws, the catch also skips onCreated and onDeleted
                // for this event.
                onEvent?.Invoke(e);

                //
                // a rename is the new name created and the old one deleted
                //
                if (change == SOLNOTECFileChange.Created || (change == SOLNOTECFileChange.Renamed && matches(e.name)))
                {
                    onCreated?.Invoke(e);
                }

                if (change == SOLNOTECFileChange.Deleted || (change == SOLNOTECFileChange.Renamed && matches(e.oldName)))
                {
                    onDeleted?.Invoke(e);
                }
            }
            catch (Exception x)
            {
                // Exceptions from the callbacks go to onException instead of escaping onto the
                // watcher's thread.
                onException?.Invoke("SOLNOTECFileWatcher: " + change + " failed", x);
            }
        }

        private void lost(Exception e)
        {
            onException?.Invoke("SOLNOTECFileWatcher: events lost " + directory + glob, e);

            onLost?.Invoke();
        }
    }
}

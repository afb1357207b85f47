using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A flag persisted as a single file, so it survives the device rebooting - the directory is watched
    /// and onChanged reports the file coming and going
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public Action<bool> onChanged;

        /// <summary>
        /// Read and written only under _lock in check(); isSet reads it without the lock and may be
        /// one change behind.
        /// </summary>
        private bool cached;

        private readonly string directory;
        private readonly string fileName;

        private SOLNOTECFileWatcher watcher;
        private bool disposed;

        private readonly object _lock = new object();

        /// <summary>
        /// 
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="fileName"></param>
        public SOLNOTECFileFlag(string directory, string fileName)
        {
            this.directory = directory;
            this.fileName = fileName;
        }
        //
        // the value as of the last check
        //
        public bool isSet
        {
            get { return cached; }
        }

        //
        // To be called on the lock
        //
        private void update(bool b)
        {
            cached = b;
        }

        /// <summary>
        /// 
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECFileFlag: Dispose() " + directory + fileName);

            // Set before the watcher is torn down, so events still on the way in do nothing.
            disposed = true;

            try
            {
                watcher?.Dispose();

                watcher = null;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECFileFlag: Dispose() failed", e);
            }
        }

        /// <summary>
        /// Watches the directory for the flag coming and going
        /// </summary>
        public void Start()
        {
            onConsole?.Invoke("SOLNOTECFileFlag: Start() " + directory + fileName);

            try
            {
                SOLNOTECFile.EnsureDirectory(directory);

                // Watches only this one file name, not the whole directory.
                watcher = new SOLNOTECFileWatcher(directory, fileName, false);

                //
                // pass the watcher's own output on
                //
                watcher.onConsole = watcherConsole;
                watcher.onException = watcherException;

                watcher.onCreated = watcherCreated;
                watcher.onDeleted = watcherDeleted;
                watcher.onLost = watcherLost;

                watcher.Start();

                //
                // pick up anything already in place
                //
                check(null);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECFileFlag: Start() failed", e);
            }
        }

        private void check(bool? now)
        {
            onConsole?.Invoke($"SOLNOTECFileFlag: check() {directory}{fileName} now {now}");

            if (disposed)
                return;

            lock (_lock)
            {
                // null asks the file itself, read here under the lock so an event taken meanwhile
                // isn't undone by an older answer
                now = now ?? SOLNOTECFile.Exists(directory, fileName);

                // A repeated event with no change in state fires nothing, so creation followed by
                // an existence check doesn't double up.
                if (now == isSet)
                    return;

                update(now.Value);
            }

            //
            // outside the lock
            //
            try
            {
                // Called outside the lock so a handler can read isSet or touch the file without a
                // deadlock.
                onChanged?.Invoke(now.Value);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECFileFlag: onChanged() failed", e);
            }
        }

        private void watcherConsole(string line)
        {
            onConsole?.Invoke(line);
        }

        private void watcherException(string line, Exception e)
        {
            onException?.Invoke(line, e);
        }

        private void watcherCreated(SOLNOTECFileEvent e)
        {
            check(true);
        }

        private void watcherDeleted(SOLNOTECFileEvent e)
        {
            check(false);
        }

        private void watcherLost()
        {
            // After lost events the watcher can't say what happened, so the file itself is asked.
            check(null);
        }
    }
}

using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Calls back after 'seconds' (at once for 0 or less), again every 'seconds' when repeating,
    /// and also at the start when immediate - on a timer thread, until disposed
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        private readonly Action callback;
        private Timer timer;
        private bool disposed;

        /// <summary>
        /// Starts at once
        /// </summary>
        /// <param name="callback"></param>
        /// <param name="seconds"></param>
        /// <param name="repeat"></param>
        /// <param name="immediate"></param>
        public SOLNOTECTimer(Action callback, int seconds, bool repeat, bool immediate)
        {
            this.callback = callback;

            int due = Math.Max(seconds, 0) * 1000;

            // A repeat needs a period; with 0 seconds there is only the one call.
            timer = new Timer(tick, null, due, repeat && due > 0 ? due : Timeout.Infinite);

            if (immediate)
            {
                ThreadPool.QueueUserWorkItem(tick);
            }
        }

        private void tick(object state)
        {
            if (!disposed)
            {
                callback?.Invoke();
            }
        }

        /// <summary>
        /// Stops the timer for good
        /// </summary>
        public void Dispose()
        {
            disposed = true;

            timer?.Dispose();
            timer = null;
        }
    }
}

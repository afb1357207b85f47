using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Calls onTimedout every few seconds on a timer thread, one poll at a time, and keeps the run of
    /// failed polls
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onTimedout;

        private SOLNOTECTimer timer;
        private int failures;
        private readonly object busy = new object();

        /// <summary>
        /// Polls every 'seconds' seconds
        /// </summary>
        /// <param name="seconds"></param>
        public void Start(int seconds)
        {
            onConsole?.Invoke("SOLNOTECPolling: Start() " + seconds);

            timer?.Dispose();
            timer = new SOLNOTECTimer(poll, seconds, true, false);
        }

        private void poll()
        {
            // A poll still running when the next one is due makes that one skip.
            if (!Monitor.TryEnter(busy))
            {
                return;
            }

            try
            {
                onTimedout?.Invoke();
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECPolling: poll() failed", e);
            }
            finally
            {
                Monitor.Exit(busy);
            }
        }

        /// <summary>
        /// The poll worked - ends a run of failures
        /// </summary>
        public void Succeeded()
        {
            onConsole?.Invoke("SOLNOTECPolling: Succeeded() after " + failures + " failures");

            failures = 0;
        }

        /// <summary>
        /// The poll failed
        /// </summary>
        public void Failed()
        {
            failures++;

            onConsole?.Invoke("SOLNOTECPolling: Failed() " + failures + " in a row");
        }

        /// <summary>
        /// Stops polling
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECPolling: Dispose()");

            timer?.Dispose();
            timer = null;
        }
    }
}

using System;
using System.Diagnostics;
using System.Threading;

namespace SOLNOTEC.Tests
{
    static class Wait
    {
        // True once the condition holds, false when it still doesn't after 'milliseconds'.
        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();

            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;

                Thread.Sleep(20);
            }

            return true;
        }
    }
}

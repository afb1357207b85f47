using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// 
    /// </summary>
    public partial class SOLNOTECAnalog : IDisposable
    {
        /// <summary>
        /// Reached only through the onAnalog accessors, which swap it with Interlocked so adding
        /// and removing handlers needs no lock.
        /// </summary>
        private SOLNOTECAnalogChanged onAnalogChanged;
        public Action<string, Exception> onException;

        //
        // Crestron's scaling for analogue joins
        //

        public const ushort Crestron0Percent = 0;   // 0%
        /// <summary>
        /// 65535 / 100 is about 655.35; 658 per percent overshoots it, which is why ToCrestron()
        /// treats 100 apart.
        /// </summary>
        public const ushort Crestron1Percent = 658; // approximately 1%
        public const ushort Crestron99Percent = 65142;  // approximately 99%
        public const ushort Crestron100Percent = 65535; // 100%

        private ushort min, max, inctimer, strtimer;

        // guards the value, the timer and the change counters
        private readonly object _lock = new object();

        //
        // the analogue level - and event counters used to catch an event never dispatched
        // or otherwise go astray
        //

        private ushort usValue;

        private int changeCounter;          // change events set on the lock
        private int dispatchCounter;        // change events dispatched

        //
        // the timer - guarded by '_lock'
        //

        private System.Timers.Timer tTimer;
        /// <summary>
        /// Each timer callback takes its own copy of this counter; once StopTheTimer() bumps it,
        /// that callback's later ticks do nothing.
        /// </summary>
        private int timerCounter;           // incremented every time the timer changes

        //
        // the dispatching thread
        //

        private int _lockWorker;            // 1 while a thread is dispatching change events

        /// <summary>
        /// 
        /// </summary>
        public SOLNOTECAnalog()
        {
            //
            // there are default settings - these may be overridden by the customer as needed by setting the values
            // in this object
            //

            Min = 0;                // min value for ramping an analog value
            // Min and Max bound the ramps of Raise(), Lower() and Ramp(); Max = 100 means a
            // percentage scale rather than the 0-65535 one.
            Max = 100;              // max value for ramping an analog value
            incrementTimer = 100;   // 100ms
            // The first step comes right away, the next after startTimer; see
            // continueIncrementing() for incrementTimer.
            startTimer = 250;       // 250ms
        }

        /// <summary>
        /// 
        /// </summary>
        public event SOLNOTECAnalogChanged onAnalog
        {
            add
            {
                SOLNOTECAnalogChanged oldOnAnalog;
                SOLNOTECAnalogChanged newOnAnalog;
                SOLNOTECAnalogChanged expectedOnAnalog;
                // Each loop recombines from the latest value until the CompareExchange finds
                // nothing swapped in between, so a handler added at the same time on another
                // thread isn't lost.
                expectedOnAnalog = onAnalogChanged; // Set the initial comparison value.

                // Do the atomic comparison exchange combination to add delegates in thread safe way.
                do
                {
                    oldOnAnalog = expectedOnAnalog;
                    newOnAnalog = (SOLNOTECAnalogChanged)Delegate.Combine(oldOnAnalog, value);
                    expectedOnAnalog = System.Threading.Interlocked.CompareExchange(ref onAnalogChanged, newOnAnalog, oldOnAnalog);
                } while (expectedOnAnalog != oldOnAnalog);
            }
            remove
            {
                SOLNOTECAnalogChanged oldOnAnalog;
                SOLNOTECAnalogChanged newOnAnalog;
                SOLNOTECAnalogChanged expectedOnAnalog;
                expectedOnAnalog = onAnalogChanged; // Set the initial comparison value.

                // Do the atomic comparison exchange combination to remove delegates in thread safe way.
                do
                {
                    oldOnAnalog = expectedOnAnalog;
                    newOnAnalog = (SOLNOTECAnalogChanged)Delegate.Remove(oldOnAnalog, value);
                    expectedOnAnalog = System.Threading.Interlocked.CompareExchange(ref onAnalogChanged, newOnAnalog, oldOnAnalog);
                } while (expectedOnAnalog != oldOnAnalog);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public ushort Min
        {
            get
            {
                return min;
            }
            set
            {
                min = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public ushort Max
        {
            get
            {
                return max;
            }
            set
            {
                max = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public ushort incrementTimer
        {
            get
            {
                return inctimer;
            }

            set
            {
                inctimer = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public ushort startTimer
        {
            get
            {
                return strtimer;
            }

            set
            {
                strtimer = value;
            }
        }

        /// <summary>
        /// Returns the current analogue level - it is fed from a ramp timer on a non-console
        /// thread, so it is sampled under the lock
        /// </summary>
        public ushort uShortValue
        {
            get
            {
                lock (_lock)
                {
                    return usValue;
                }
            }
            set
            {
                lock (_lock)
                {
                    usValue = value;
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return string.Format("{0} - {1}", base.ToString(), uShortValue);
        }

        /// <summary>
        /// Begins ramping the value up to Max while the press is held
        /// </summary>
        /// <param name="press"></param>
        public void Raise(bool press)
        {
            if (press)
            {
                startIncrementing(true);
            }
            else
            {
                Stop();
            }
        }

        /// <summary>
        /// Begins ramping the value down to Min while the press is held
        /// </summary>
        /// <param name="press"></param>
        public void Lower(bool press)
        {
            if (press)
            {
                startIncrementing(false);
            }
            else
            {
                Stop();
            }
        }

        /// <summary>
        /// Sets the level directly and fires onAnalog
        /// </summary>
        /// <param name="analog"></param>
        public void updateAnalog(ushort analog)
        {
            // Handlers are called outside the lock, so one that reads uShortValue or starts a ramp
            // can't deadlock.
            lock (_lock)
            {
                update(analog);
            }

            raiseAnalogChanged();
        }

        /// <summary>
        /// 
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                StopTheTimer();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Ramps the value to the target in about two seconds, whatever the
        /// distance to travel
        /// </summary>
        /// <param name="target">the value to ramp to</param>
        public void Ramp(ushort target)
        {
            lock (_lock)
            {
                StopTheTimer();

                target = Math.Min(Math.Max(target, Min), Max);

                var value = usValue;

                if (target == value)
                {
                    update(target);
                }
                else
                {
                    // The tick interval spreads the distance over about 2000 ms; 10 steps gives
                    // 200 ms ticks.
                    var interval = 2000d / Math.Abs(target - value);

                    var step = 1;

                    if (interval < 150d)
                    {
                        // Ticks are held to at least 150 ms and several steps go in each tick
                        // instead; a distance of 100 gives 20 ms, then step = round(7.5) + 1 = 9
                        // at 150 ms.
                        step = (int)Math.Round(150d / interval) + 1;
                        interval = 150d;
                    }

                    var timer = timerCounter;

                    tTimer = new System.Timers.Timer(interval) { AutoReset = true };

                    tTimer.Elapsed += (sender, arguments) =>
                    {
                        lock (_lock)
                        {
                            //
                            // a stopped timer can still have one more tick in it - only ramp on
                            // if this timer is still the one that's running
                            //
                            if (timerCounter != timer)
                                return;

                            var next = usValue;

                            for (var i = 0; i < step && next != target; i++)
                                next = next < target ? (ushort)(next + 1) : (ushort)(next - 1);

                            // Steps toward the target without passing it; the step that reaches
                            // it is recorded as a change too, then the timer stops.
                            update(next);

                            if (next == target)
                                StopTheTimer();
                        }

                        raiseAnalogChanged();
                    };

                    tTimer.Start();

                    return;
                }
            }

            // Reached only when the value is already at the target; the update() above then
            // dispatches that value once.
            raiseAnalogChanged();
        }

        //
        // convert a percentage into a Crestron value - numbers are used by the JSON interface rather than parsing
        // Crestron's "XXXXXX" macros in SIMPL
        //
        public static ushort ToCrestron(int percentage)
        {
            if (percentage <= 0)
                return Crestron0Percent;

            if (percentage >= 100)
                return Crestron100Percent;

            // Below 100, 99 gives 65142 (Crestron99Percent) and 1 gives 658.
            return (ushort)(percentage * Crestron1Percent);
        }

        //
        // convert a Crestron value into a percentage - numbers are used by the JSON interface rather than parsing
        // Crestron's "XXXXXX" macros in SIMPL
        //
        public static ushort FromCrestron(ushort value)
        {
            // 65535 / 658 rounds to 100 anyway, but the special case keeps ToCrestron(100) and
            // FromCrestron() a pair.
            if (value == Crestron100Percent)
                return 100;

            // Dividing by 658 and rounding to nearest, 32767 gives 50, 65142 gives 99.
            return (ushort)((value / (float)Crestron1Percent) + 0.5f);  // add 0.5 so we round rather
                                                                        // than truncate - floats require
                                                                        // that we have at least one operand as a float
                                                                        // to avoid truncation
        }

        /// <summary>
        /// Performs range scaling on a signed 16 bit integer value.
        /// </summary>
        /// <param name="value">Value to range scale.</param>
        /// <param name="inLow">Low range of 'value'.</param>
        /// <param name="inHigh">High range of 'value'.</param>
        /// <param name="outLow">Low range to scale 'value' to.</param>
        /// <param name="outHigh">High range to scale 'value' to.</param>
        /// <returns>Returns 'value' scaled between 'outlow' and 'outhigh'.</returns>
        public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh)
        {
            if (inHigh == inLow)
            {
                return outLow;
            }
            else
            {
                // Linear map from the in range onto the out range, truncated to short; 5 from 0-10
                // onto 0-100 gives 50. Equal in bounds would divide by zero, so those give outLow.
                return (short)((((float)(value - inLow) / (inHigh - inLow)) * (outHigh - outLow)) + outLow);
            }
        }

        /// <summary>
        /// keep track on brightness or other values, do not exceed maximal setting
        /// </summary>
        public ushort IncrementCrestron(ushort percentage)
        {
            if (percentage < Max)
            {
                percentage++;
            }
            return percentage;
        }

        /// <summary>
        /// keep track on brightness or other values, do not undercut minimal setting
        /// </summary>
        public ushort DecrementCrestron(ushort percentage)
        {
            if (percentage > Min)
            {
                percentage--;
            }
            return percentage;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="up"></param>
        private void startIncrementing(bool up)
        {
            lock (_lock)
            {
                StopTheTimer();

                if (doIncrement(up))
                {
                    var timer = timerCounter;

                    // The first step has been taken already; the repeat starts after startTimer
                    // ms, never under 1 ms since the timer won't take 0.
                    tTimer = new System.Timers.Timer(Math.Max((int)startTimer, 1)) { AutoReset = false };

                    tTimer.Elapsed += (sender, arguments) =>
                    {
                        lock (_lock)
                        {
                            //
                            // as above - only carry on if this timer is
                            // still the one that's running
                            //
                            if (timerCounter != timer)
                                return;

                            continueIncrementing(up);
                        }

                        raiseAnalogChanged();
                    };

                    tTimer.Start();
                }
            }

            // Dispatches the first step that doIncrement() made, after the lock is released.
            raiseAnalogChanged();
        }

        /// <summary>
        /// Takes the next step, and while that says to go on, keeps stepping every incrementTimer ms
        /// 
        /// To be called on the lock
        /// </summary>
        /// <param name="up">true --> up, false = down</param>
        private void continueIncrementing(bool up)
        {
            // the start timer has fired - the repeating timer takes its place
            StopTheTimer();

            if (!doIncrement(up))
                return;

            var timer = timerCounter;

            tTimer = new System.Timers.Timer(Math.Max((int)incrementTimer, 1)) { AutoReset = true };

            tTimer.Elapsed += (sender, arguments) =>
            {
                lock (_lock)
                {
                    //
                    // as above - only carry on if this timer is
                    // still the one that's running
                    //
                    if (timerCounter != timer)
                        return;

                    if (!doIncrement(up))
                        StopTheTimer();
                }

                raiseAnalogChanged();
            };

            tTimer.Start();
        }

        /// <summary>
        /// 
        /// To be called on the lock
        /// </summary>
        /// <param name="up">true --> up, false = down</param>
        /// <returns>true if should continue ramping</returns>
        private bool doIncrement(bool up)
        {
            var value = usValue;

            ushort next;

            if (up)
                next = value < Max ? (ushort)(value + 1) : Max;
            else
                next = value > Min ? (ushort)(value - 1) : Min;

            update(next);

            // False once the bound is reached, so holding Raise at Max starts no timer.
            if (!up)
                return next > Min;
            else
                return next < Max;
        }

        /// <summary>
        /// Records a change to the analogue level - call raiseAnalogChanged() afterwards,
        /// once the lock has been released, to act on it
        /// 
        /// To be called on the lock
        /// </summary>
        /// <param name="analog"></param>
        private void update(ushort analog)
        {
            usValue = analog;
            // The change counter is what raiseAnalogChanged() tracks; bumping it is what gets the
            // value dispatched.
            changeCounter++;
        }

        //
        // stop the timer - and in doing so abandon anything the timer was in the middle of dispatching,
        // so pending work can't come back and hijack another ramp later on
        //
        // To be called on the lock
        //
        private void StopTheTimer()
        {
            // Bumped even with no timer running, so any callback already queued sees the change
            // and does nothing.
            timerCounter++;

            if (tTimer != null)
            {
                tTimer.Stop();
                // A System.Timers.Timer can still fire a tick after Stop(), which is why the
                // counter check in the callbacks is needed.
                tTimer.Dispose();

                tTimer = null;
            }
        }

        //
        // dispatch the change events - one thread at a time, each with the latest value
        //
        private void raiseAnalogChanged()
        {
            ushort value;

            for (; ; )
            {
                //
                // if there's another thread out there that is currently processing the "queue" (of onChanged() events),
                // then there's nothing more to figure out - they got this.
                //
                // this allows our timer threads to pile up without consequence.
                //
                if (System.Threading.Interlocked.CompareExchange(ref _lockWorker, 1, 0) != 0)
                {
                    return;
                }

                try
                {
                    for (; ; )
                    {
                        SOLNOTECAnalogChanged onChanged;

                        lock (_lock)
                        {
                            // Handlers get only the latest value; several changes in a burst
                            // collapse into one call.
                            if (changeCounter == dispatchCounter)
                            {
                                break;
                            }

                            // This allows us to see whether or not our caller has gotten ahead of this worker bee.
                            dispatchCounter = changeCounter;

                            // Store in case of change.
                            value = usValue;
                        }

                        onChanged = onAnalogChanged;

                        if (onChanged != null)
                        {
                            try
                            {
                                // A failing handler is reported and dispatch carries on, so one
                                // bad subscriber can't hold _lockWorker forever.
                                onChanged(value);
                            }
                            catch (Exception e)
                            {
                                onException?.Invoke("SOLNOTECAnalog: raiseAnalogChanged() failed", e);
                            }
                        }
                    }
                }
                finally
                {
                    //
                    // release the dispatching thread
                    //
                    System.Threading.Volatile.Write(ref _lockWorker, 0);
                }

                //
                // a change set between the loop breaking out and the release above would be
                // left waiting - so look once more before leaving
                //
                lock (_lock)
                {
                    // Without this second look, a change made just before _lockWorker went back to
                    // 0 would wait until the next update.
                    if (changeCounter == dispatchCounter)
                    {
                        return;
                    }
                }
            }
        }
    }
}

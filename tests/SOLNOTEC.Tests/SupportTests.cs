/*
 * Covers SOLNOTECAnalog stepping, ramping and scaling, the serial string and hex dump helpers,
 * SOLNOTECFile, SOLNOTECFileFlag and SOLNOTECPolling. Most checks depend on timing. Callbacks
 * arrive on timer threads, so they are collected in ConcurrentQueues; Wait.Until polls for an
 * expected state, and a fixed sleep afterwards checks that nothing more happens. File tests work
 * under a Test folder below SOLNOTECFile.getSOLNOTECDirectory and delete their own subfolder at
 * the end.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class SupportTests
    {
        const string Folder = SOLNOTECFile.getSOLNOTECDirectory + "Test";

        [Fact]
        public void RaiseAndLowerStepUntilTheBoundOrTheRelease()
        {
            // Short start and repeat timers keep the stepping quick. Max 5 is where raising has to
            // stop.
            using (var analog = new SOLNOTECAnalog { Max = 5, startTimer = 50, incrementTimer = 20 })
            {
                var seen = new ConcurrentQueue<ushort>();
                analog.onAnalog += seen.Enqueue;

                analog.Raise(true);
                // Raise(true) takes the first step at once, from 0 to 1, before any repeat.
                Assert.Equal(1, analog.uShortValue);
                // a handler that waits on another thread reading the level must not be kept waiting
                var stalled = 0;
                // This handler reads uShortValue from another thread and waits up to a second. It
                // counts a stall if the analog holds something that the read needs while it calls
                // its handlers.
                analog.onAnalog += value =>
                {
                    if (!Task.Factory.StartNew(() => analog.uShortValue, TaskCreationOptions.LongRunning).Wait(1000))
                        stalled++;
                };
                Assert.True(Wait.Until(() => analog.uShortValue == 5));
                Thread.Sleep(100);
                Assert.Equal(5, analog.uShortValue);
                Assert.Equal(0, stalled);

                // Pressing and releasing at once gives exactly one step down, from 5 to 4. The
                // sleep outlasts several repeat intervals to show that no more steps follow.
                analog.Lower(true);
                analog.Lower(false);
                Thread.Sleep(150);
                Assert.Equal(4, analog.uShortValue);
                Assert.Equal(4, seen.Last());

                // updateAnalog reports its value through onAnalog too.
                analog.updateAnalog(2);
                Assert.Equal(2, seen.Last());
            }
        }

        [Fact]
        public void RampReachesTheTargetInAboutTwoSecondsWithoutPassingIt()
        {
            // The defaults are used here. Ramp(200) ending at 100 shows the default top.
            using (var analog = new SOLNOTECAnalog())
            {
                var seen = new ConcurrentQueue<ushort>();
                analog.onAnalog += seen.Enqueue;
                var watch = Stopwatch.StartNew();

                analog.Ramp(53);
                Assert.True(Wait.Until(() => analog.uShortValue == 53));
                // The ramp must take at least a second, and the largest value reported must be the
                // target, so it never overshoots.
                Assert.True(watch.ElapsedMilliseconds >= 1000, $"reached 53 in {watch.ElapsedMilliseconds} ms");
                Thread.Sleep(300);
                Assert.Equal(53, analog.uShortValue);
                Assert.Equal(53, seen.Max());
                Assert.Equal(53, seen.Last());

                analog.Ramp(20);
                Assert.True(Wait.Until(() => seen.Last() == 20));
                Thread.Sleep(300);
                Assert.Equal(20, analog.uShortValue);

                analog.Ramp(200);
                Assert.True(Wait.Until(() => seen.Last() == 100));
                Thread.Sleep(300);
                Assert.Equal(100, analog.uShortValue);
            }
        }

        [Fact]
        public void ConversionsScaleAndKeepToTheBounds()
        {
            // ToCrestron clamps -5 to 0 and maps 100 to 65535; FromCrestron maps half scale,
            // 32767, to 50.
            Assert.Equal(0, SOLNOTECAnalog.ToCrestron(-5));
            Assert.Equal(658, SOLNOTECAnalog.ToCrestron(1));
            Assert.Equal(65535, SOLNOTECAnalog.ToCrestron(100));
            Assert.Equal(50, SOLNOTECAnalog.FromCrestron(32767));
            Assert.Equal(100, SOLNOTECAnalog.FromCrestron(65535));
            Assert.Equal(50, SOLNOTECAnalog.Scale(5, 0, 10, 0, 100));
            // With an input range from 4 to 4, Scale gives the low end of the output range, 7.
            Assert.Equal(7, SOLNOTECAnalog.Scale(3, 4, 4, 7, 9));

            var analog = new SOLNOTECAnalog { Min = 2, Max = 3 };
            // With Min 2 and Max 3, steps stop at the bounds: incrementing 3 stays 3, and
            // decrementing 2 stays 2.
            Assert.Equal(new ushort[] { 3, 3 }, new[] { analog.IncrementCrestron(2), analog.IncrementCrestron(3) });
            Assert.Equal(new ushort[] { 2, 2 }, new[] { analog.DecrementCrestron(3), analog.DecrementCrestron(2) });
        }

        [Fact]
        public void SerialStringsKeepEveryByteAndDumpTwentyToALine()
        {
            byte[] bytes = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            // All 256 byte values must survive the round trip through a string.
            Assert.Equal(bytes, SOLNOTECCopy.StringToBytes(SOLNOTECCopy.BytesToString(bytes)));
            // Two-digit escapes become characters, 41 giving A and 27 giving an apostrophe. \xZZ
            // and the one-digit \x4 stay as written.
            Assert.Equal("A'\\xZZ\\x4", SOLNOTECCopy.ToBinaryString("\\x41\\x27\\xZZ\\x4"));

            // 41 bytes at 20 a line give three lines: 20, 20 and the single byte 28. Later lines
            // are indented by the width of the prefix.
            string[] lines = SOLNOTECDump.Hex("> ", bytes.Take(41).ToArray()).Split('\n');
            Assert.Equal(3, lines.Length);
            Assert.Equal("> 00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F 10 11 12 13", lines[0]);
            Assert.Equal("  28", lines[2]);
            // An empty array gives the prefix alone.
            Assert.Equal("> ", SOLNOTECDump.Hex("> ", new byte[0]));
        }

        [Fact]
        public void FilesAreWrittenWholeListedAndFlagged()
        {
            string folder = Folder + "Files/";

            SOLNOTECFile.EnsureDirectory(folder + "sub/");
            Assert.True(Directory.Exists(folder + "sub/"));

            SOLNOTECFile.WriteAtomic(folder, "b.txt", "one");
            // The second write replaces the first whole.
            SOLNOTECFile.WriteAtomic(folder, "b.txt", "two");
            Assert.Equal("two", File.ReadAllText(folder + "b.txt"));

            // List must leave out this .tmp file.
            File.WriteAllText(folder + "c.txt.tmp", "staging");
            SOLNOTECFile.SetFlag(folder, "a.flag", true);
            Assert.Equal(new[] { "a.flag", "b.txt" }, SOLNOTECFile.List(folder));
            Assert.Equal(new[] { "b.txt" }, SOLNOTECFile.List(folder, "*.txt"));

            SOLNOTECFile.SetFlag(folder, "a.flag", false);
            SOLNOTECFile.Delete(folder, "b.txt");
            // Deleting a name that doesn't exist must not throw.
            SOLNOTECFile.Delete(folder, "missing");
            Assert.False(SOLNOTECFile.Exists(folder, "a.flag") || SOLNOTECFile.Exists(folder, "b.txt"));
            // Listing a folder that doesn't exist gives an empty list.
            Assert.Empty(SOLNOTECFile.List(folder + "none/"));

            Directory.Delete(folder, true);
        }

        [Fact]
        public void AFileFlagReportsItsFileComingAndGoingOnce()
        {
            string folder = Folder + "Flag/";
            var changes = new ConcurrentQueue<bool>();
            // The flag file exists before the watcher starts, so Start reports true first. That
            // makes three reports in all: true, false, true.
            SOLNOTECFile.SetFlag(folder, "flag", true);

            using (var flag = new SOLNOTECFileFlag(folder, "flag") { onChanged = changes.Enqueue })
            {
                flag.Start();
                Assert.True(flag.isSet);

                SOLNOTECFile.SetFlag(folder, "flag", false);
                Assert.True(Wait.Until(() => changes.Count == 2));
                SOLNOTECFile.SetFlag(folder, "flag", true);
                Assert.True(Wait.Until(() => changes.Count == 3));
                // The sleep checks that the return of the file is reported only once.
                Thread.Sleep(300);
                Assert.Equal(new[] { true, false, true }, changes);
            }

            Directory.Delete(folder, true);
        }

        [Fact]
        public void PollingCallsBackEverySecondsOneAtATimeUntilDisposed()
        {
            int polls = 0, running = 0, overlaps = 0;
            var polling = new SOLNOTECPolling();
            // Each poll lasts 1500 ms, longer than the one-second period, so polls must wait for
            // each other instead of overlapping.
            polling.onTimedout = () =>
            {
                if (Interlocked.Increment(ref running) > 1) overlaps++;
                polls++;
                Thread.Sleep(1500);
                Interlocked.Decrement(ref running);
            };

            polling.Start(1);
            // About 4.2 seconds of polls that each last 1.5 seconds allow 2 or 3 of them.
            Thread.Sleep(4200);
            polling.Dispose();
            int seen = polls;
            // The wait is longer than one poll, and equal counts show that nothing starts after
            // Dispose.
            Thread.Sleep(1600);

            Assert.InRange(seen, 2, 3);
            Assert.Equal(seen, polls);
            Assert.Equal(0, overlaps);
        }
    }
}

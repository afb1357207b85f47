/*
 * Checks that VacationRecorder writes one JSON file a day, holding a first snapshot of levels and
 * then timed changes, that it deletes old days, and that it picks an earlier day to replay and
 * rebuilds levels at a given second. It also checks that a CPLLCSDKDeviceListInterlock starts with
 * no current mode. Dispose deletes the files the tests wrote whose names start with 200, so
 * recorded days of other years stay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Vacation;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class SdkTests : IDisposable
    {
        // days long past, so nothing recorded for real is touched
        static readonly DateTime Monday = new DateTime(2001, 1, 1, 8, 0, 0);

        public void Dispose()
        {
            foreach (string file in SOLNOTECFile.List(VacationRecorder.cFolder, "200?-*"))
                SOLNOTECFile.Delete(VacationRecorder.cFolder, file);
        }

        static VacationDay Read(DateTime date) => JsonConvert.DeserializeObject<VacationDay>(File.ReadAllText(VacationRecorder.cFolder + VacationRecorder.fileOf(date)));

        static Dictionary<int, int> Levels(int first, int second) => new Dictionary<int, int> { [1] = first, [2] = second };

        [Fact]
        public void RecordingWritesTheDaysSnapshotThenItsChanges()
        {
            var recorder = new VacationRecorder();

            // A record without levels writes no file.
            recorder.record(Monday, null, 1);
            Assert.False(File.Exists(VacationRecorder.cFolder + "2001-01-01.json"));

            recorder.record(Monday, Levels(0, 100), 1);
            recorder.record(Monday.AddHours(1), Levels(50, 100), 1);
            recorder.reset();
            recorder.record(Monday.AddHours(2), Levels(50, 0), 1);

            VacationDay day = Read(Monday);
            Assert.Equal("2001-01-01", day.date);
            Assert.Equal(2, day.snapshot.Count);
            // Times are seconds after midnight: 9:00 is 32400 and 10:00 is 36000. Only levels that
            // differ are logged, and reset still doesn't log light 1 again.
            Assert.Equal(new[] { "32400:1=50", "36000:2=0" }, day.changes.ConvertAll(c => $"{c.t}:{c.id}={c.level}"));

            // a new day keeps at least a week
            recorder.record(Monday.AddDays(7), Levels(0, 0), 0);
            Assert.True(File.Exists(VacationRecorder.cFolder + "2001-01-01.json"));
            recorder.record(Monday.AddDays(8), Levels(0, 0), 0);
            Assert.False(File.Exists(VacationRecorder.cFolder + "2001-01-01.json"));
        }

        [Fact]
        public void ReplayPicksAnEarlierDayAndItsLevelsAtATime()
        {
            var recorder = new VacationRecorder();
            recorder.record(Monday.AddDays(-7), Levels(1, 1), 52);
            recorder.record(Monday.AddDays(-6), Levels(2, 2), 52);
            recorder.record(Monday, Levels(0, 100), 52);
            recorder.record(Monday.AddHours(1), Levels(50, 100), 52);

            // on Tuesday this week's Monday, on Monday the week before
            VacationDay day = recorder.pickDay(Monday.AddDays(1), out string which);
            Assert.Equal("2001-01-01", day.date);
            Assert.Equal("2000-12-25", recorder.pickDay(Monday, out which).date);
            // with nothing earlier in its week, day 373 since 2000-01-03 takes the second of three
            Assert.Equal("2000-12-26", recorder.pickDay(Monday.AddDays(9), out which).date);

            // One second before 9:00 gives the snapshot; from 32400 on, the change of light 1 to
            // 50 applies.
            Assert.Equal(Levels(0, 100), day.stateAt(32399, day.changes));
            Assert.Equal(Levels(50, 100), day.stateAt(32400, day.changes));
        }

        [Fact]
        public void AnInterlockListMakesOneModeCurrent()
        {
            var device = new SOLNOTECListButtonsDevice { Name = "Blind", coverType = "Roller" };
            var list = new CPLLCSDKDeviceListInterlock(null, device, "Mode", 3);

            // Before setMode the current mode is an empty string.
            Assert.Equal("", list.Current);
            list.setMode("Night");
            Assert.Equal("Night", list.Current);
        }
    }
}

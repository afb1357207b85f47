/*
 * Records the levels of a set of lights as one JSON file per calendar day, and picks an earlier
 * day to replay. record() caches the current day in 'day' and keeps 'levelsByLight' as the last
 * level written for each light. It loads or seeds the day's file whenever the date changes,
 * appends only levels that differ, and rewrites the whole day through SOLNOTECFile.WriteAtomic().
 * cleanup() and pickDay() both start from recordedDays(), which turns the folder's file names back
 * into dates, and readDay() turns a file back into a VacationDay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SOLNOTEC.Support;
using Newtonsoft.Json;

namespace SOLNOTEC.SDK.Vacation
{
    public class VacationRecorder
    {
        /// <summary>
        /// readDay() joins fileOf() names onto this folder by plain concatenation, so the folder
        /// must end with a separator, as it does here.
        /// </summary>
        public const string cFolder = SOLNOTECFile.getSOLNOTECDirectory + @"Vacation/";
        public const string cExtension = ".json";
        public const string cDate = "yyyy-MM-dd";

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>
        /// The day record() is appending to; it is null before the first call and after reset().
        /// record() compares it by its date string, so a new calendar day makes record() reload.
        /// </summary>
        private VacationDay day;
        /// <summary>
        /// Last level recorded for each light id in the cached day; a light whose incoming level
        /// equals its entry here adds no change.
        /// </summary>
        private Dictionary<int, int> levelsByLight = new Dictionary<int, int>();

        public VacationRecorder()
        {
        }

        //
        // the seconds since midnight
        //
        public static int secondsOf(DateTime time)
        {
            // Fractions of a second are dropped, so 13:30:15.9 gives 48615.
            return (int)time.TimeOfDay.TotalSeconds;
        }

        //
        // the name of the file a day is recorded in
        //
        public static string fileOf(DateTime date)
        {
            // Uses the invariant culture so recordedDays() can parse the name back on any device
            // locale; write() uses the same format through VacationDay.date, so both produce the
            // same name for a date.
            return date.ToString(cDate, CultureInfo.InvariantCulture) + cExtension;
        }

        /// <summary>
        /// 'levels' maps light id to its current level; 'weeks' is passed on to cleanup() each time
        /// a day is loaded. Null or empty levels record nothing.
        /// </summary>
        public void record(DateTime now, Dictionary<int, int> levels, int weeks)
        {
            onConsole?.Invoke($"VacationRecorder: record() at {now}, {levels?.Count} lights, {weeks} weeks");

            if (levels == null || levels.Count == 0)
                return;

            try
            {
                string date = now.ToString(cDate, CultureInfo.InvariantCulture);
                int seconds = secondsOf(now);

                var dirty = false;

                // Reloads only on the first call, after reset(), or when the date has rolled over;
                // otherwise the cached day and levelsByLight are kept.
                if (day == null || day.date != date)
                {
                    day = readDay(fileOf(now.Date));

                    if (day == null)
                    {
                        day = new VacationDay { date = date };

                        // no file for today - seed it with one entry per light,
                        // recording what the building already looks like right now
                        foreach (var light in levels)
                            day.snapshot.Add(new VacationLevel { t = seconds, id = light.Key, level = light.Value });

                        // Copying the levels here means the loop below finds every light unchanged
                        // on this call, so a fresh day starts with a snapshot and no changes.
                        // Example: {1:50, 2:0} at t 28800 seeds two snapshot entries; a later call
                        // at t 29100 with {1:60, 2:0} adds only the change {t 29100, id 1, level
                        // 60}.
                        levelsByLight = new Dictionary<int, int>(levels);

                        dirty = true;
                    }
                    else
                        //
                        // appending to a day already on disk (the device restarted) -
                        // start from what that day recorded
                        //
                        levelsByLight = day.stateAt(int.MaxValue, day.changes);

                    // Runs once per day loaded, not on every call; cleanup() reports its own
                    // failures, so they don't stop this recording.
                    cleanup(now.Date, weeks);
                }

                foreach (var light in levels)
                {
                    int previous;

                    // A light missing from levelsByLight counts as changed, so a light first seen
                    // mid-day goes into changes, not into the snapshot.
                    if (!levelsByLight.TryGetValue(light.Key, out previous) || previous != light.Value)
                    {
                        day.changes.Add(new VacationLevel { t = seconds, id = light.Key, level = light.Value });

                        levelsByLight[light.Key] = light.Value;

                        dirty = true;
                    }
                }

                // Rewrites the whole day file, not just the new entries.
                if (dirty)
                    write(day);
            }
            catch (Exception e)
            {
                // Errors from reading, seeding or writing are reported here and the call returns;
                // the cached day keeps any entries added before the failure.
                onException?.Invoke("VacationRecorder: record() failed", e);
            }
        }

        public void reset()
        {
            onConsole?.Invoke("VacationRecorder: reset()");

            // Drops only the cached day; the next record() reads the day's file again and rebuilds
            // levelsByLight from its changes.
            day = null;
        }
        //
        // remove the recordings that have aged out of the window of 'weeks' weeks
        //
        public void cleanup(DateTime today, int weeks)
        {
            onConsole?.Invoke($"VacationRecorder: cleanup() at {today}, {weeks} weeks");
            try
            {
                // A 'weeks' below 1 counts as 1. With weeks 2, files dated more than 14 days
                // before today are deleted and the one exactly 14 days back stays.
                var oldest = today.Date.AddDays(-7 * Math.Max(1, weeks));

                foreach (var day in recordedDays().Where(day => day < oldest))
                {
                    onConsole?.Invoke("remove " + fileOf(day));

                    SOLNOTECFile.Delete(cFolder, fileOf(day));
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("VacationRecorder: cleanup() failed", e);
            }
        }

        //
        // which recording to replay today - one of the days recorded earlier
        // this week where there are any, otherwise one of all the earlier days
        //
        // 'which' says what was picked and is returned for the console log
        //
        public VacationDay pickDay(DateTime today, out string which)
        {
            onConsole?.Invoke($"VacationRecorder: pickDay() for {today:yyyy-MM-dd} ({today.DayOfWeek})");

            which = "none";

            try
            {
                // Takes only days strictly before today, oldest first, so today's own file is
                // never replayed.
                var days = recordedDays()
                    .Where(day => day < today.Date)
                    .ToList();

                if (days.Count == 0)
                    return null;

                //
                // the recordings made earlier in this calendar week (from Monday)
                //
                var week = days.Where(day => day >= today.Date.AddDays(-((int)today.Date.DayOfWeek + 6) % 7)).ToList();

                // The week filter above goes back to Monday: ((int)DayOfWeek + 6) % 7 is 0 on
                // Monday, 2 on Wednesday and 6 on Sunday.
                var pool = week.Count > 0 ? week : days;

                //
                // cycle through the pool - by the week number within this week,
                // by the day number otherwise
                //
                var due = week.Count > 0 ? (today.Date - new DateTime(2000, 1, 3)).Days / 7 : (today.Date - new DateTime(2000, 1, 3)).Days;

                // When the pool is this week's days, 'due' counts whole weeks from a fixed
                // reference day, so the pick changes weekly; otherwise it counts days and the pick
                // changes daily. For example, a pool of 3 with due 1000 picks index 1.
                var index = due % pool.Count;

                var chosen = pool[index];

                which = week.Count > 0
                    ? $"{fileOf(chosen)} ({index + 1}/{pool.Count})"
                    : $"{fileOf(chosen)} ({index + 1}/{pool.Count}, {today.DayOfWeek})";

                // Returns null if the chosen file can't be read or parsed; 'which' still names
                // that file.
                return readDay(fileOf(chosen));
            }
            catch (Exception e)
            {
                onException?.Invoke("VacationRecorder: pickDay() failed", e);
            }

            return null;
        }

        //
        // the days that have been recorded, oldest first
        //
        // anything that isn't named for a date is ignored
        //
        public List<DateTime> recordedDays()
        {
            var days = new List<DateTime>();

            foreach (var file in SOLNOTECFile.List(cFolder, @"*" + cExtension))
            {
                DateTime date;

                // Names not exactly in the cDate format, such as "notes.json", are skipped;
                // SOLNOTECFile.List() has already left out WriteAtomic()'s staging files.
                if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), cDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    days.Add(date.Date);
            }

            // Sorting by date makes pickDay()'s indexes and its log follow the calendar.
            days.Sort();

            return days;
        }

        /// <summary>
        /// Returns null when the file is missing, holds JSON null, or fails to read, and only the
        /// failure is reported. A day it returns always has non-null snapshot and changes lists,
        /// which record() and write() rely on.
        /// </summary>
        private VacationDay readDay(string file)
        {
            onConsole?.Invoke("VacationRecorder: readDay() " + file);

            try
            {
                var path = cFolder + file;

                if (!File.Exists(path))
                    return null;

                var day = JsonConvert.DeserializeObject<VacationDay>(File.ReadAllText(path));

                if (day == null)
                    return null;

                if (day.snapshot == null)
                    day.snapshot = new List<VacationLevel>();

                if (day.changes == null)
                    day.changes = new List<VacationLevel>();

                return day;
            }
            catch (Exception e)
            {
                onException?.Invoke("VacationRecorder: readDay() " + file, e);
            }

            return null;
        }

        private void write(VacationDay day)
        {
            onConsole?.Invoke($"VacationRecorder: write() {day.date}, {day.snapshot.Count} snapshot entries, {day.changes.Count} changes");

            SOLNOTECFile.EnsureDirectory(cFolder);

            // The file name comes from day.date, which matches fileOf() for the same date.
            SOLNOTECFile.WriteAtomic(cFolder, day.date + cExtension, JsonConvert.SerializeObject(day));
        }
    }
}

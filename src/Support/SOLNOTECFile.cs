using System;
using System.IO;
using System.Collections.Generic;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// 
    /// </summary>
    public class SOLNOTECFile
    {
        /// <summary>
        /// Path on the control system; the const is concatenated into other consts such as
        /// VacationRecorder.cFolder.
        /// </summary>
        public const string getSOLNOTECDirectory = @"/user/Data/ThirdParty/SOLNOTEC/";

        public const string getSOLNOTECLogger = getSOLNOTECDirectory + @"logs/";

        public const string tempExtension = ".tmp";

        public static System.Action<string> onConsole;

        /// <summary>
        /// 
        /// </summary>
        public SOLNOTECFile( )
        {
        }

        /// <summary>
        /// 
        /// </summary>
        public static void checkDirectory()
        {
            onConsole?.Invoke("SOLNOTECFile: checkDirectoey()");

            DirectoryInfo dirInfo = new DirectoryInfo(SOLNOTECFile.getSOLNOTECDirectory);

            if (!dirInfo.Exists)
            {
                DirectoryInfo sDirInfo = new DirectoryInfo(SOLNOTECFile.getSOLNOTECLogger);

                if (!sDirInfo.Exists)
                {
                    sDirInfo.Create();
                }

                // After creating the logs folder inside it, the parent exists but this
                // DirectoryInfo still holds its earlier state, so Create() runs anyway; creating
                // an existing folder does nothing.
                if (!dirInfo.Exists)
                {
                    dirInfo.Create();
                }
            }
        }

        /// <summary>
        /// Creates the directory if it doesn't exist - and any of the directories on the way to it
        /// </summary>
        /// <param name="directory"></param>
        public static void EnsureDirectory(string directory)
        {
            onConsole?.Invoke("SOLNOTECFile: EnsureDirectory() " + directory);

            checkDirectory();

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Writes the file via a temporary file renamed into place, so something reading the file can never see it half written
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="fileName"></param>
        /// <param name="contents"></param>
        public static void WriteAtomic(string directory, string fileName, string contents)
        {
            onConsole?.Invoke("SOLNOTECFile: WriteAtomic() " + directory + fileName);

            EnsureDirectory(directory);

            // The staging file sits next to the target so the move stays on one volume; List()
            // leaves out this extension.
            var temp = Path.Combine(directory, fileName + tempExtension);
            var target = Path.Combine(directory, fileName);

            File.WriteAllText(temp, contents);

            if (File.Exists(target))
            {
                try
                {
                    // With no backup file, the old contents are dropped once the new file takes
                    // their place.
                    File.Replace(temp, target, null);
                }
                catch (FileNotFoundException)
                {
                    // on some file systems File.Replace() can give up when it can't get at the old file

                    File.Move(temp, target);
                }
            }
            else
            {
                // A leftover .tmp from an interrupted write is simply overwritten by
                // WriteAllText() above.
                File.Move(temp, target);
            }
        }

        /// <summary>
        /// Deletes the file if it exists - doesn't complain if it doesn't
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="fileName"></param>
        public static void Delete(string directory, string fileName)
        {
            onConsole?.Invoke("SOLNOTECFile: Delete() " + directory + fileName);

            var path = Path.Combine(directory, fileName);

            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static bool Exists(string directory, string fileName)
        {
            onConsole?.Invoke("SOLNOTECFile: Exists() " + directory + fileName);

            return File.Exists(Path.Combine(directory, fileName));
        }

        /// <summary>
        /// Sets or clears a flag - a flag is just an existing file
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="fileName"></param>
        /// <param name="on"></param>
        public static void SetFlag(string directory, string fileName, bool on)
        {
            onConsole?.Invoke($"SOLNOTECFile: SetFlag({directory}, {fileName}, {on})");

            if (on)
            {
                if (!Exists(directory, fileName))
                {
                    // The content is only for someone looking at the file; the flag is its
                    // existence alone.
                    WriteAtomic(directory, fileName, $"{System.DateTime.Now}");
                }
            }
            else
            {
                Delete(directory, fileName);
            }
        }

        /// <summary>
        /// The file names (not paths) in a directory that match the filter - sorted by name,
        /// the filter can be anything from "*" to "2024-*.json"
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public static string[] List(string directory, string filter = "*")
        {
            onConsole?.Invoke("SOLNOTECFile: List() " + directory + filter);

            if (!Directory.Exists(directory))
            {
                return new string[0];
            }

            // GetFiles() can match more than the pattern suggests (three-letter extensions match
            // longer ones), so the .tmp check below is still needed.
            var paths = Directory.GetFiles(directory, filter);

            var count = 0;

            var names = new string[paths.Length];

            foreach (var path in paths)
            {
                //
                // skip WriteAtomic()'s staging files
                //
                if (!path.EndsWith(tempExtension, StringComparison.OrdinalIgnoreCase))
                {
                    names[count++] = Path.GetFileName(path);
                }
            }

            Array.Resize(ref names, count);
            // Ordinal sort keeps the order the same whatever the culture; yyyy-MM-dd names then
            // come out by date.
            Array.Sort(names, StringComparer.Ordinal);

            return names;
        }
    }
}

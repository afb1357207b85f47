/*
 * Carries one file-system change as plain settable properties: the kind of change, the full and
 * relative paths, the folder and name, whether it is a directory, and for renames the previous
 * full path, relative path and name. SOLNOTECFileFlag receives these through watcher callbacks but
 * acts only on which callback fired, not on their fields. ToString() prints one path or two,
 * depending on the kind.
 */
using Newtonsoft.Json;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// 
    /// </summary>
    public class SOLNOTECFileEvent
    {
        /// <summary>
        /// ToString() compares this against Renamed to decide whether the old relative path is
        /// shown.
        /// </summary>
        private SOLNOTECFileChange _change;

        private string _fullPath;
        private string _relativePath;
        private string _folder;
        private string _name;

        private bool _isDirectory;

        /// <summary>
        /// Read by ToString() only in the Renamed case; for other kinds nothing shown here reads
        /// the old fields.
        /// </summary>
        private string _oldFullPath;
        private string _oldRelativePath;
        private string _oldName;

        /// <summary>
        /// Initializes a new instance of the <see cref="SOLNOTECFileEvent"/> class.
        /// </summary>
        public SOLNOTECFileEvent()
        {
        }

        /// <summary>
        /// 
        /// </summary>
        public SOLNOTECFileChange change
        {
            get
            {
                return this._change;
            }

            set
            {
                this._change = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string fullPath
        {
            get
            {
                return this._fullPath;
            }

            // Stored as given with no check; a null value is kept and prints as empty text in
            // ToString().
            set
            {
                this._fullPath = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string relativePath
        {
            get
            {
                return this._relativePath;
            }

            set
            {
                this._relativePath = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string folder
        {
            get
            {
                return this._folder;
            }

            set
            {
                this._folder = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string name
        {
            get
            {
                return this._name;
            }

            set
            {
                this._name = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public bool isDirectory
        {
            get
            {
                return this._isDirectory;
            }

            set
            {
                this._isDirectory = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string oldFullPath
        {
            get
            {
                return _oldFullPath;
            }

            set
            {
                _oldFullPath = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string oldRelativePath
        {
            get
            {
                return _oldRelativePath;
            }

            set
            {
                _oldRelativePath = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string oldName
        {
            get
            {
                return _oldName;
            }

            set
            {
                _oldName = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Prints the relative paths, not the full ones. A Renamed event with oldRelativePath
            // "a/old.txt" and relativePath "a/new.txt" gives "[Renamed] a/old.txt -> a/new.txt";
            // any other kind gives the kind's enum member name in brackets followed by
            // relativePath alone.
            if (change != SOLNOTECFileChange.Renamed)
            {
                return string.Format("[{0}] {1}", change, relativePath);
            }
            else
            {
                return string.Format("[{0}] {1} -> {2}", change, oldRelativePath, relativePath);
            }
        }
    }
}

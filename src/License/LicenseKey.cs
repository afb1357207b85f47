using System;
using System.Reflection;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    /// <summary>
    /// LicenseKey class.
    /// </summary>
    public class LicenseKey : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onLicensed;
        public Action onDebugging;
        public Action<string> onCommand;
        public Action onDispose;

        bool isDebug;
        bool isTest;
        bool isRaw;
        /// <summary>
        /// The driver starts licensed, so it works during the grace window until _onTick or an
        /// evaluation clears the state.
        /// </summary>
        bool _isLicensed = true;

        readonly string sender;
        readonly object guard = new object();

        string key = String.Empty;
        string id = String.Empty;
        string version = String.Empty;
        readonly string mac = String.Empty;

        SOLNOTECFileWatcher watcher;
        SOLNOTECFileFlag domicile;
        SOLNOTECTimer grace;
        bool live;
        /// <summary>
        /// prime means the grace window is over. While it is false, an uncommitted driver stays
        /// licensed.
        /// </summary>
        bool prime;
        bool isDebuggingValid;
        bool ignoreBlock;
        bool dis;

        /// <summary>
        /// This is the name of the site entry currently owned by this instance. Dispose and
        /// _setFile delete it.
        /// </summary>
        string primeFile = String.Empty;

        /// <summary>
        /// The default grace of 7200 seconds is two hours. Zero or less makes the grace already
        /// expired.
        /// </summary>
        public LicenseKey(Assembly sender, int graceSeconds = 7200)
        {
            try
            {
                this.sender = sender.GetName().Name;

                version = SOLNOTECLicenseFiles.driverVersion(sender);
                mac = SOLNOTECLicenseKey.MAC();

                SOLNOTECLicenseFiles.ensureDirs();

                // The domicile flag reports through _changed(bool), which sets isTesting. It does
                // not re-evaluate the licence.
                domicile = new SOLNOTECFileFlag(SOLNOTECLicenseFlags.LICENSE_DOMICILE_FOLDER, this.sender + SOLNOTECLicenseFlags.LICENSE_STATUS_FLAG)
                {
                    onConsole = _onConsole,
                    onException = _onException,
                    onChanged = _changed,
                };
                domicile.Start();

                // The watcher's status and error messages go to the console and exception
                // callbacks. Only onEvent triggers a re-evaluation.
                watcher = new SOLNOTECFileWatcher(SOLNOTECLicenseFlags.LICENSE_DOMICILE_FOLDER, SOLNOTECLicenseFlags.ALL_GLOB, true)
                {
                    onConsole = _changed,
                    onException = _changed,
                    onEvent = _onEvent,
                    onLost = _changed,
                };
                watcher.Start();

                // prime is set before the timer and the first evaluation, so a zero grace
                // unlicenses at once when no key is found.
                prime = graceSeconds <= 0;

                grace = new SOLNOTECTimer(_onTick, graceSeconds, false, false);

                // The first full evaluation runs last, once every worker exists. Watcher events
                // may already arrive before this point.
                _changed();
            }
            catch (Exception e)
            {
                // A failure leaves later workers null. Dispose and ignoreLicense allow for that
                // with ?. calls.
                onException?.Invoke("LicenseKey(constructor)", e);
            }
        }

        #region PROPERTIES

        /// <summary>
        /// isLicensed property
        /// </summary>
        public bool isLicensed
        {
            get { return _isLicensed; }
            set { _isLicensed = value; }
        }

        /// <summary>
        /// isDebugging property
        /// </summary>
        public bool isDebugging
        {
            get { return isDebug; }
            set { isDebug = value; }
        }

        /// <summary>
        /// isTesting property
        /// </summary>
        public bool isTesting
        {
            get { return isTest; }
            set { isTest = value; }
        }

        /// <summary>
        /// noLicense property; set when licensing is ignored for this driver.
        /// </summary>
        public bool noLicense
        {
            get { return isRaw; }
            set { isRaw = value; }
        }
        #endregion

        /// <summary>
        /// Disposes of the workers and removes the driver's site entry.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("LicenseKey.Dispose(" + sender);

            // Only the first call gets through. A second Dispose, even from another thread,
            // returns here.
            lock (guard)
            {
                if (dis)
                {
                    return;
                }

                dis = true;
            }

            try
            {
                // onDispose runs before the workers stop, while the state is still unchanged.
                onDispose?.Invoke();

                watcher?.Dispose();
                domicile?.Dispose();
                grace?.Dispose();

                // The site entry is removed so that other drivers stop seeing this one's entry.
                if (!String.IsNullOrEmpty(primeFile))
                {
                    SOLNOTECLicenseFiles.delete(SOLNOTECLicenseFlags.LICENSE_SITE_FOLDER, primeFile);
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("LicenseKey.Dispose", e);
            }
        }

        #region ID

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Sets the entity ID; the device's unique name or serial number. A changed ID may
        /// change the active committed entry, as an entry may be unit bound to the entity ID.
        /// </summary>
        /// <param name="id"></param>
        public void setID(string id)
        {
            onConsole?.Invoke("LicenseKey.setID(" + id + "," + sender);

            lock (guard)
            {
                // The id is compared in its cleaned form, so ids that clean to the same text do
                // not trigger an evaluation.
                string sanitized = SOLNOTECLicenseFiles.fileId(id);

                if (sanitized == this.id)
                {
                    return;
                }
                this.id = sanitized;
            }

            // The evaluation runs outside the lock above; _changed takes the lock itself.
            _changed();
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Updates the active committed entry for the currently parsed key.
        /// </summary>
        /// <param name="key"></param>
        public void Changed(string key)
        {
            onConsole?.Invoke("LicenseKey.Changed(" + sender);

            lock (guard)
            {
                // Null is stored as empty, so _selfKey treats it as no key.
                this.key = key ?? String.Empty;
            }

            _changed();
        }
        #endregion

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Arms the permanent early return block, ideal for a device whose methods are all unlicensed.
        /// </summary>
        public void ignoreLicense()
        {
            onConsole?.Invoke("LicenseKey.ignoreLicense(" + sender);

            lock (guard)
            {
                // The block stays on for good because nothing shown clears it. Later evaluations
                // only update debugging.
                ignoreBlock = true;
                noLicense = true;
                grace?.Dispose();
                // The site entry is removed, because an ignored driver must not leave an entry
                // behind.
                _setFile(false, String.Empty);
                _setLicensed(true);
            }
        }
        #region STATE FILE

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Ensures the driver's site entry file exists or does not exist, replacing a previous one.
        /// </summary>
        /// <param name="available"></param>
        /// <param name="primer"></param>
        void _setFile(bool available, string primer)
        {
            onConsole?.Invoke(String.Format("LicenseKey._setFile({0},{1})", sender, available));
            // Once disposed, the wanted name is always empty, so an evaluation still running
            // during Dispose removes the entry and does not write one.
            string file = !available || dis ? String.Empty : SOLNOTECLicenseFiles.entryName(sender, primer, id, version);

            if (file == primeFile)
            {
                // The same name is rewritten only if its file has gone missing on disk.
                if (file == String.Empty || SOLNOTECFile.Exists(SOLNOTECLicenseFlags.LICENSE_SITE_FOLDER, file) == true)
                {
                    return;
                }
            }

            // The old entry is deleted before the new name is recorded, so each instance owns at
            // most one entry.
            if (!String.IsNullOrEmpty(primeFile) && primeFile != file)
            {
                SOLNOTECLicenseFiles.delete(SOLNOTECLicenseFlags.LICENSE_SITE_FOLDER, primeFile);
            }

            primeFile = file;

            if (file == String.Empty)
            {
                return;
            }

            // The folders are recreated in case they were removed since construction, before the
            // flag is written.
            SOLNOTECLicenseFiles.ensureDirs();
            SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicenseFlags.LICENSE_SITE_FOLDER, file);
        }
        #endregion

        #region DOMICILE

        /// <summary>
        /// EVENT METHOD.
        /// <para/> Re-evaluates the licensed state unless the event concerns a file in the watched
        /// folder whose old and new names are not entries.
        /// </summary>
        void _onEvent(SOLNOTECFileEvent e)
        {
            onConsole?.Invoke(String.Format("LicenseKey._onEvent({0})", e));

            // Events in the event folder are ignored unless the old or new name looks like an
            // entry. Directory events and events in other folders always trigger an evaluation.
            if (!e.isDirectory && e.folder == SOLNOTECLicenseFlags.LICENSE_EVENT_FOLDER && !_valid(e.name) && !_valid(e.oldName))
            {
                return;
            }

            _changed();
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> True only for a name that parses as an entry.
        /// </summary>
        bool _valid(string name)
        {
            onConsole?.Invoke("LicenseKey._valid(" + name);

            return !String.IsNullOrEmpty(name) && SOLNOTECLicenseFiles.parse(name).isEntry;
        }
        #endregion

        #region GRACE

        /// <summary>
        /// TIMER METHOD.
        /// <para/> Ends the grace window and unlicenses the driver, unless licensing is ignored,
        /// committed or disposed.
        /// </summary>
        void _onTick()
        {
            onConsole?.Invoke("LicenseKey._onTick(" + sender);

            lock (guard)
            {
                // The window is marked expired even when returning early, so a key removed later
                // unlicenses at once.
                prime = true;

                // A commitment, the ignore block or disposal keeps the state; only a driver still
                // in grace is unlicensed here.
                if (ignoreBlock || live || dis)
                {
                    return;
                }

                _setLicensed(false);
            }
        }
        #endregion

        #region EVALUATION

        /// <summary>
        /// EVALUATION METHOD.
        /// <para/> Re-evaluates the licensed state in full: debugging first, then any commitment, then the grace window.
        /// </summary>
        void _changed()
        {
            onConsole?.Invoke("LicenseKey._changed(" + sender);

            lock (guard)
            {
                if (dis)
                {
                    return;
                }

                try
                {
                    // The debug state is read on every evaluation, but onDebugging fires only when
                    // the flag changes.
                    bool debug = SOLNOTECLicenseFiles.flagExists(SOLNOTECLicenseFlags.LICENSE_DEBUG_FOLDER, sender);

                    if (debug != isDebuggingValid)
                    {
                        isDebuggingValid = debug;

                        isDebugging = debug;
                        onDebugging?.Invoke();
                    }

                    // The ignore block returns after the debug update, so debugging still works
                    // for ignored drivers.
                    if (ignoreBlock)
                    {
                        return;
                    }

                    //  A development flag together with a vendor flag for this driver unlicenses it.
                    if (SOLNOTECLicenseFiles.isDevelopment() == true && SOLNOTECLicenseFiles.flagExists(SOLNOTECLicenseFlags.LICENSE_VENDOR_FOLDER, sender) == true)
                    {
                        // The site entry is still written, but without a key, so it records
                        // presence only.
                        _setFile(true, String.Empty);
                        _setLicensed(false);
                        return;
                    }

                    //  The key is checked against this machine first, then against the site entries.
                    string found = _selfKey() ? key : _committedKey();

                    // When nothing matches, the entry still carries the key as given, so the site
                    // shows what was tried.
                    _setFile(true, String.IsNullOrEmpty(found) ? key : found);

                    if (!String.IsNullOrEmpty(found))
                    {
                        //  A commitment fully licenses the driver and ends the grace window.
                        _commit();
                    }
                    else
                    {
                        //  Otherwise the driver stays licensed while committed or within its grace window.
                        _setLicensed(live || !prime);
                    }
                    return;
                }
                catch (Exception e)
                {
                    onException?.Invoke("LicenseKey._changed", e);
                    return;
                }
            }
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> True when the key matches the one derived from this machine's MAC and either the driver name
        /// or the site SKU.
        /// </summary>
        bool _selfKey()
        {
            onConsole?.Invoke("LicenseKey._selfKey(" + sender);

            if (String.IsNullOrEmpty(key))
            {
                return false;
            }

            // The driver-specific key is tried first, then the site-wide key. Both are compared
            // without regard to case.
            if (String.Equals(SOLNOTECLicenseKey.getKey(sender, mac), key, StringComparison.OrdinalIgnoreCase) == true)
            {
                return true;
            }

            return String.Equals(SOLNOTECLicenseKey.getKey(SOLNOTECLicenseFlags.LICENSE_SITE_SKU, mac), key, StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Returns the site-SKU key derived from this machine's MAC when a matching site entry exists;
        /// otherwise empty.
        /// </summary>
        string _committedKey()
        {
            onConsole?.Invoke("LicenseKey._committedKey(" + sender);

            string entry = SOLNOTECLicenseKey.getKey(SOLNOTECLicenseFlags.LICENSE_SITE_SKU, mac);

            foreach (SkuKey file in SOLNOTECLicenseFiles.list(SOLNOTECLicenseFlags.LICENSE_SITE_FOLDER))
            {
                // The SKU must match exactly in case, but the key may differ in case, because
                // fileKey upper-cases it.
                if (file.isEntry && String.Equals(file.sku, SOLNOTECLicenseFlags.LICENSE_SITE_SKU, StringComparison.Ordinal) && String.Equals(file.key, entry, StringComparison.OrdinalIgnoreCase))
                {
                    return entry;
                }
            }

            return String.Empty;
        }
        #endregion

        #region PRIME

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Fully licenses the driver on a commitment and ends the grace window.
        /// </summary>
        void _commit()
        {
            onConsole?.Invoke("LicenseKey._commit(" + sender);

            // live is never cleared in the code shown, so once committed the driver stays licensed
            // even if its key later changes.
            live = true;

            // The timer is stopped so that _onTick can no longer end the grace.
            grace?.Dispose();

            _setLicensed(true);
        }
        #endregion

        #region LICENSED

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Sets the licensed state and fires the licensed callback only on a change.
        /// A callback fires on both gaining and losing a state.
        /// </summary>
        /// <param name="state"></param>
        void _setLicensed(bool state)
        {
            onConsole?.Invoke(String.Format("LicenseKey._setLicensed({0},{1})", sender, state));

            // Callbacks run while guard is held, because every caller is inside the lock.
            if (isLicensed == state)
            {
                return;
            }

            isLicensed = state;
            onLicensed?.Invoke();
        }
        #endregion

        #region WATCHER CALLBACKS

        /// <summary>
        /// FLAG METHOD.
        /// </summary>
        void _onConsole(string message)
        {
            onConsole?.Invoke(message);
        }

        /// <summary>
        /// FLAG METHOD.
        /// </summary>
        void _onException(string callback, Exception e)
        {
            onException?.Invoke(callback, e);
        }

        /// <summary>
        /// FLAG METHOD.
        /// </summary>
        void _changed(bool value)
        {
            // The domicile flag drives only isTesting, and no licence evaluation follows.
            isTesting = value;
        }

        /// <summary>
        /// WATCHER METHOD.
        /// </summary>
        void _changed(string status)
        {
            onConsole?.Invoke(status);
        }

        /// <summary>
        /// WATCHER METHOD.
        /// </summary>
        void _changed(string callback, Exception e)
        {
            onException?.Invoke(callback, e);
        }
        #endregion
    }
}

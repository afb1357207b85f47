using Crestron.SimplSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    /// <summary>
    /// SOLNOTECLicenseFiles static class.
    /// </summary>
    public static class SOLNOTECLicenseFiles
    {
        /// <summary>
        /// onConsole callback.
        /// </summary>
        public static Action<string> onConsole;

        /// <summary>
        /// onException callback.
        /// </summary>
        public static Action<string, Exception> onException;

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Ensures the license flag subdirectories exist under NVRAM.
        /// </summary>
        public static void ensureDirs()
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.ensureDirs");

            try
            {
                // All three folders are created in one try block. If one fails, the folders after
                // it are skipped and the error is only reported.
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicenseFlags.LICENSE_SITE_FOLDER);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicenseFlags.LICENSE_VENDOR_FOLDER);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicenseFlags.LICENSE_DEBUG_FOLDER);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.ensureDirs", e);
            }
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Removes every file in the provided folder.
        /// </summary>
        /// <param name="folder"></param>
        public static void clearFolder(string folder)
        {
            // Each file's delete reports its own errors, so one failing delete does not stop the
            // rest.
            onConsole?.Invoke("SOLNOTECLicenseFiles.clearFolder(" + folder);

            try
            {
                foreach (string name in SOLNOTECFile.List(folder, SOLNOTECLicenseFlags.ALL_GLOB))
                {
                    delete(folder, name);
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.clearFolder", e);
            }
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Builds an entry file name: key '~' [sku] '~' [entity ID] '~' [version digits].
        /// The id and version are stripped to the characters that are legal in the file name; an empty id
        /// segment is omitted unless a version follows, and an empty version is omitted. The key is upper-cased hex.
        /// </summary>
        /// <param name="sku"></param>
        /// <param name="key"></param>
        /// <param name="id"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public static string entryName(string sku, string key, string id = "", string version = "")
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.entryName(" + sku + "," + id + "," + version);

            // The key is cleaned by fileKey, so an unacceptable key is replaced by the invalid-key
            // marker in the name.
            string head = String.Format("{0}{1}{2}", fileKey(key), '~', sku);

            string part = fileId(id);
            string vers = fileVersion(version);

            // If a version exists, the id segment is kept even when empty, so the position of the
            // fields stays fixed. For example, key "ab-12", sku "S", no id and version "1.2" give
            // "AB-12~S~~1.2".
            if (vers != String.Empty)
            {
                return String.Format("{0}{1}{2}{3}{4}", head, '~', part, '~', vers);
            }

            // Without a version, an empty id is dropped completely: "AB-12~S".
            return part != String.Empty ? String.Format("{0}{1}{2}", head, '~', part) : head;
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Reduces a driver version to the digits and dots legal in a file name,
        /// truncated to the maximum length. A version with nothing digit-like reduces to empty.
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static string fileVersion(string version)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.fileVersion");

            string file = String.Empty;
            // A null version is treated as empty, so the result is empty and the version segment
            // is left out.
            string vers = (version ?? String.Empty).Trim();

            for (int i = 0; i < vers.Length; i++)
            {
                char c = vers[i];

                // The length is checked before a character is added, so the result stops at 16
                // characters. Input after that is ignored.
                if (file.Length == 16)
                {
                    break;
                }

                // Only dots and ASCII digits are kept. For example, "v1.2.3-beta" becomes "1.2.3".
                if (c == '.' || (c >= '0' && c <= '9'))
                {
                    file += c.ToString();
                }
            }

            return file;
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Reduces an entity ID to the alphanumeric characters legal in a file name,
        /// truncated to the maximum length. An ID with nothing alphanumeric in it reduces to empty.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string fileId(string id)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.fileId");

            string file = String.Empty;
            // A null id becomes empty, which entryName then omits.
            string name = (id ?? String.Empty).Trim();

            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];

                // The result stops at 32 characters. setID compares only this cleaned form, so ids
                // that differ only after the 32nd kept character count as equal.
                if (file.Length == 32)
                {
                    break;
                }

                // Only ASCII letters and digits are kept, which also removes the '~' separator.
                // For example, "Unit-07 A" becomes "Unit07A".
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                {
                    file += c.ToString();
                }
            }

            return file;
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Validates a manufacturing key against the engine grammar: an upper-cased, all-hex string
        /// up to 64 characters, including the '-' separator. Any other string yields the invalid key.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string fileKey(string key)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.fileKey");

            // The key is upper-cased before checking, so lower-case hex is accepted and stored in
            // upper case.
            string hex = (key ?? String.Empty).Trim().ToUpper();

            // The length is checked first, so a string over 64 characters is rejected even when
            // all of it is hex.
            if (hex.Length > 64)
            {
                return SOLNOTECLicenseFlags.LICENSE_INVALID_KEY;
            }

            foreach (char c in hex)
            {
                // Apart from hex digits, only '-' is allowed. Any other character, including G-Z,
                // makes the whole key invalid.
                if (c != '-' && (c < '0' || c > '9') && (c < 'A' || c > 'F'))
                {
                    return SOLNOTECLicenseFlags.LICENSE_INVALID_KEY;
                }
            }

            return hex;
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> The reserved-SKU site entry name for a site key.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string siteName(string key)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.siteName");

            return entryName(SOLNOTECLicenseFlags.LICENSE_SITE_SKU, key);
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Writes a zero byte state flag named by the provided entry file name.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="name"></param>
        public static void writeFlag(string folder, string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.writeFlag(" + folder + "," + name);

            // This goes through writeFlagName, so writing the same name twice leaves the existing
            // file as it is.
            writeFlagName(folder, name);
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Writes a zero byte state flag file named by an exact completed file name, unless it already exists.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="name"></param>
        private static void writeFlagName(string folder, string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.writeFlagName(" + folder + "," + name);

            try
            {
                // An existing flag is not rewritten. Repeat calls do nothing, and the file keeps
                // its original time.
                if (SOLNOTECFile.Exists(folder, name))
                {
                    return;
                }

                // The flag's meaning is its name; the content is always empty.
                SOLNOTECFile.WriteAtomic(folder, name, String.Empty);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.writeFlagName", e);
            }
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Deletes the state file named by the provided file name, if it exists.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="name"></param>
        public static void delete(string folder, string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.delete(" + folder + "," + name);

            try
            {
                // Errors such as a file that is already gone are reported through onException and
                // not thrown.
                SOLNOTECFile.Delete(folder, name);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.delete", e);
            }
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Parses a flag file name into its components. A non-conforming
        /// name maps onto a SKU of the whole name with empty key and ID.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static SkuKey parse(string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.parse(" + name);

            // A name with no '~' gives one part, so it is not an entry and its whole text becomes
            // the sku.
            string[] parts = (name ?? String.Empty).Split('~');
            // Only 2 to 4 fields count as an entry. "A~B~C~D~E" has five parts and is treated as a
            // plain name.
            bool entry = parts.Length >= 2 && parts.Length <= 4;

            // The field order matches entryName: key first, then sku, id and version.
            var file = new SkuKey
            {
                sku = entry ? parts[1] : (name ?? String.Empty),
                key = entry ? parts[0] : String.Empty,
                id = entry && parts.Length >= 3 ? parts[2] : String.Empty,
                version = entry && parts.Length == 4 ? parts[3] : String.Empty,
                isEntry = entry
            };

            return file;
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Lists the parsed entries in the provided NVRAM folder.
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        public static List<SkuKey> list(string folder)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.list(" + folder);

            // If listing fails, an empty or partial list is returned instead of an exception.
            var result = new List<SkuKey>();

            try
            {
                foreach (string name in SOLNOTECFile.List(folder, SOLNOTECLicenseFlags.ALL_GLOB))
                {
                    result.Add(parse(name));
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.list", e);
            }

            return result;
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Reads the device driver version from the driver's embedded source resource.
        /// Returns empty if the version is not present.
        /// </summary>
        /// <param name="assembly"></param>
        /// <returns></returns>
        public static string driverVersion(Assembly assembly)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.driverVersion");

            try
            {
                // The resource must end with "<assembly name>.cs", ignoring case. The first such
                // resource that matches the pattern wins.
                string suffix = assembly.GetName().Name + ".cs";

                foreach (string name in assembly.GetManifestResourceNames())
                {
                    if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        using (Stream stream = assembly.GetManifestResourceStream(name))
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            Match version = Regex.Match(reader.ReadToEnd(), SOLNOTECLicenseFlags.LICENSE_VERSION_METADATA);

                            if (version.Success)
                            {
                                // Group 1 of the metadata pattern holds the version. A match
                                // without it returns empty.
                                return version.Groups[1].Value;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.driverVersion", e);
            }

            return String.Empty;
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Checks if the development state file exists.
        /// </summary>
        public static bool isDevelopment()
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.isDevelopment");

            try
            {
                // The file is looked for in the domicile folder under a fixed flag name, not a
                // per-driver name.
                return SOLNOTECFile.Exists(SOLNOTECLicenseFlags.LICENSE_DOMICILE_FOLDER, SOLNOTECLicenseFlags.LICENSE_DEVELOPMENT_FLAG) == true;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.isDevelopment", e);
            }

            return false;
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Checks if a testing state file, named by the provided SKU or the blanket name,
        /// exists in the provided NVRAM folder.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="sku"></param>
        public static bool flagExists(string folder, string sku)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.flagExists(" + folder + "," + sku);

            try
            {
                // A flag named for this SKU is checked first, then the blanket flag. Either one is
                // enough.
                if (SOLNOTECFile.Exists(folder, sku) == true)
                {
                    return true;
                }

                if (SOLNOTECFile.Exists(folder, SOLNOTECLicenseFlags.LICENSE_ANY_FLAG) == true)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // On error the result is false, so a folder that cannot be read counts as "no
                // flag".
                onException?.Invoke("SOLNOTECLicenseFlags.flagExists", e);
            }

            return false;
        }
    }
}

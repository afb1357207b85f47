using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    /// <summary>
    /// The licence folders and the names of the licence files and flags.
    /// </summary>
    public static class SOLNOTECLicenseFlags
    {
        /// <summary>
        /// The licence folders; the site, vendor and debug folders lie inside the domicile folder.
        /// </summary>
        public const string LICENSE_DOMICILE_FOLDER = SOLNOTECFile.getSOLNOTECDirectory + @"License/";
        public const string LICENSE_SITE_FOLDER = LICENSE_DOMICILE_FOLDER + @"Site/";
        public const string LICENSE_VENDOR_FOLDER = LICENSE_DOMICILE_FOLDER + @"Vendor/";
        public const string LICENSE_DEBUG_FOLDER = LICENSE_DOMICILE_FOLDER + @"Debug/";
        /// <summary>
        /// The folder where only entries matter.
        /// </summary>
        public const string LICENSE_EVENT_FOLDER = LICENSE_SITE_FOLDER;

        /// <summary>
        /// Added to the driver's name, it names the driver's testing flag.
        /// </summary>
        public const string LICENSE_STATUS_FLAG = ".testing";
        public const string LICENSE_DEVELOPMENT_FLAG = "development";
        /// <summary>
        /// The blanket flag, standing for every driver.
        /// </summary>
        public const string LICENSE_ANY_FLAG = "any";
        public const string LICENSE_SITE_SKU = "SITE";
        /// <summary>
        /// Not hex, so it can never be a key.
        /// </summary>
        public const string LICENSE_INVALID_KEY = "INVALID";

        public const string ALL_GLOB = "*";
        /// <summary>
        /// Two characters a byte.
        /// </summary>
        public const string LICENSE_KEY_HEX = "X2";
        public const string LICENSE_KEY_SALT = "~SOLNOTEC~";
        /// <summary>
        /// Group 1 is the version, as in a line "Version: 1.2.3".
        /// </summary>
        public const string LICENSE_VERSION_METADATA = @"Version:\s*([0-9][0-9.]*)";
    }
}

namespace SOLNOTEC.License
{
    /// <summary>
    /// A licence file name parsed into its fields; see SOLNOTECLicenseFiles.parse.
    /// </summary>
    public class SkuKey
    {
        public string sku { get; set; }
        public string key { get; set; }
        public string id { get; set; }
        public string version { get; set; }
        public bool isEntry { get; set; }
    }
}

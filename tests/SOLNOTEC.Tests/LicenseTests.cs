// The test assembly is the driver; this file is embedded as its source resource.
// Version: 1.2.3
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;
using static SOLNOTEC.License.SOLNOTECLicenseFlags;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// The constructor and Dispose both clear the four license folders, so every test starts
    /// without entries or flags and leaves none behind for the next.
    /// </summary>
    public class LicenseTests : System.IDisposable
    {
        /// <summary>
        /// The test assembly's name, which is also the flag name the key looks for in the debug,
        /// vendor and domicile folders.
        /// </summary>
        const string Driver = "SOLNOTEC.Tests";
        /// <summary>
        /// driverVersion is expected to read 1.2.3 from this assembly, matching the Version line at
        /// the top of this file, and the site entry names end with it.
        /// </summary>
        static readonly Assembly driver = typeof(LicenseTests).Assembly;

        public LicenseTests() { Clear(); }

        public void Dispose() { Clear(); }

        static void Clear()
        {
            SOLNOTECLicenseFiles.clearFolder(LICENSE_SITE_FOLDER);
            SOLNOTECLicenseFiles.clearFolder(LICENSE_VENDOR_FOLDER);
            SOLNOTECLicenseFiles.clearFolder(LICENSE_DEBUG_FOLDER);
            SOLNOTECLicenseFiles.clearFolder(LICENSE_DOMICILE_FOLDER);
        }

        [Fact]
        public void WithoutAKeyTheGraceEndsUnlicensed()
        {
            // With 0 as the second argument the key is unlicensed at once. With 1 it starts
            // licensed, then drops to unlicensed on its own, and onLicensed fires once for that
            // change.
            using (var now = new LicenseKey(driver, 0))
                Assert.False(now.isLicensed);

            int changes = 0;

            using (var key = new LicenseKey(driver, 1))
            {
                key.onLicensed = () => changes++;
                Assert.True(key.isLicensed);

                Assert.True(Wait.Until(() => !key.isLicensed));
                Assert.Equal(1, changes);

                // Passing this key through Changed must not make the driver licensed.
                key.Changed("0123-4567-89AB-CDEF-0123-4567-89AB");
                Assert.False(key.isLicensed);
            }
        }

        [Fact]
        public void IgnoreLicenseKeepsItLicensedForGoodAndRemovesItsEntry()
        {
            using (var key = new LicenseKey(driver, 0))
            {
                bool changed = false;
                key.onLicensed = () => changed = true;
                Assert.NotEmpty(SOLNOTECFile.List(LICENSE_SITE_FOLDER));

                // After ignoreLicense, a later Changed can't undo it: the key stays licensed,
                // noLicense is set, onLicensed has fired, and the site entry made at construction
                // is removed.
                key.ignoreLicense();
                key.Changed("0123");

                Assert.True(key.isLicensed && key.noLicense && changed);
                Assert.Empty(SOLNOTECFile.List(LICENSE_SITE_FOLDER));
            }
        }

        [Fact]
        public void TheSiteEntryFollowsTheIdAndGoesOnDispose()
        {
            // The key is disposed by hand rather than with using, so the test can check that
            // disposing removes the entry. The name has the form key~sku~id~version, with an empty
            // key and an empty id.
            var key = new LicenseKey(driver);
            Assert.Equal(new[] { "~SOLNOTEC.Tests~~1.2.3" }, SOLNOTECFile.List(LICENSE_SITE_FOLDER));

            // The id loses its hyphen and space: "Unit-07 A" becomes Unit07A.
            key.setID("Unit-07 A");
            Assert.Equal(new[] { "~SOLNOTEC.Tests~Unit07A~1.2.3" }, SOLNOTECFile.List(LICENSE_SITE_FOLDER));

            key.Dispose();
            Assert.Empty(SOLNOTECFile.List(LICENSE_SITE_FOLDER));
        }

        [Fact]
        public void FlagsSetDebuggingTestingAndDevelopmentWhileItRuns()
        {
            using (var key = new LicenseKey(driver))
            {
                int debugging = 0;
                key.onDebugging = () => debugging++;

                // Each change of the flag fires onDebugging once, which makes the counts 1, 2 and
                // 3. LICENSE_ANY_FLAG turns debugging on in place of the driver's own flag.
                SOLNOTECFile.SetFlag(LICENSE_DEBUG_FOLDER, Driver, true);
                Assert.True(Wait.Until(() => debugging == 1 && key.isDebugging));
                SOLNOTECFile.SetFlag(LICENSE_DEBUG_FOLDER, Driver, false);
                Assert.True(Wait.Until(() => debugging == 2 && !key.isDebugging));
                SOLNOTECFile.SetFlag(LICENSE_DEBUG_FOLDER, LICENSE_ANY_FLAG, true);
                Assert.True(Wait.Until(() => debugging == 3 && key.isDebugging));

                SOLNOTECFile.SetFlag(LICENSE_DOMICILE_FOLDER, Driver + LICENSE_STATUS_FLAG, true);
                Assert.True(Wait.Until(() => key.isTesting));

                // development alone leaves it licensed; with a vendor flag for the driver it is not
                SOLNOTECFile.SetFlag(LICENSE_DOMICILE_FOLDER, LICENSE_DEVELOPMENT_FLAG, true);
                // Waiting for a change can't prove that nothing changes, so a fixed sleep gives
                // the key time to notice the development flag before it is checked to be still
                // licensed.
                Thread.Sleep(300);
                Assert.True(key.isLicensed);
                SOLNOTECFile.SetFlag(LICENSE_VENDOR_FOLDER, Driver, true);
                Assert.True(Wait.Until(() => !key.isLicensed));
            }
        }

        [Fact]
        public void InTheSiteFolderOnlyEntriesReEvaluate()
        {
            var lines = new ConcurrentQueue<string>();

            using (var key = new LicenseKey(driver))
            {
                // The key gets time to settle before onConsole is hooked, so only lines written
                // after that point are checked.
                Thread.Sleep(500);
                key.onConsole = lines.Enqueue;

                // "plain" has no tilde and is not an entry, so it must not trigger a
                // re-evaluation; "0123~OTHER" is one and must.
                SOLNOTECFile.SetFlag(LICENSE_SITE_FOLDER, "plain", true);
                Thread.Sleep(500);
                Assert.DoesNotContain(lines, l => l.StartsWith("LicenseKey._changed("));

                SOLNOTECFile.SetFlag(LICENSE_SITE_FOLDER, "0123~OTHER", true);
                Assert.True(Wait.Until(() => lines.Any(l => l.StartsWith("LicenseKey._changed("))));
            }
        }

        [Fact]
        public void NamesAreBuiltAndParsedByTheirRules()
        {
            Assert.Equal("AB-12~S~~1.2", SOLNOTECLicenseFiles.entryName("S", "ab-12", "", "1.2"));
            // The key is trimmed and upper-cased and keeps its hyphen, and the id is compacted as
            // setID does it. Without a version only three parts are joined.
            Assert.Equal("AB-12~S~Unit07A", SOLNOTECLicenseFiles.entryName("S", " ab-12 ", "Unit-07 A"));
            Assert.Equal("AB~" + LICENSE_SITE_SKU, SOLNOTECLicenseFiles.siteName("ab"));

            // Exactly 64 characters are accepted and come back upper-cased. 65 characters give
            // LICENSE_INVALID_KEY, as "AG" does.
            Assert.Equal(LICENSE_INVALID_KEY, SOLNOTECLicenseFiles.fileKey("AG"));
            Assert.Equal(LICENSE_INVALID_KEY, SOLNOTECLicenseFiles.fileKey(new string('A', 65)));
            Assert.Equal(new string('A', 64), SOLNOTECLicenseFiles.fileKey(new string('a', 64)));
            // The tilde is dropped and the rest is cut to 32 characters.
            Assert.Equal(new string('a', 32), SOLNOTECLicenseFiles.fileId("~" + new string('a', 40)));
            // The leading v and the -beta suffix are dropped, and a version is cut to 16
            // characters.
            Assert.Equal("1.2.3", SOLNOTECLicenseFiles.fileVersion("v1.2.3-beta"));
            Assert.Equal(new string('1', 16), SOLNOTECLicenseFiles.fileVersion(new string('1', 20)));

            SkuKey entry = SOLNOTECLicenseFiles.parse("K~S~I~V");
            Assert.Equal(new[] { "K", "S", "I", "V" }, new[] { entry.key, entry.sku, entry.id, entry.version });
            Assert.True(entry.isEntry);
            // A name with five parts is not an entry, and the whole name ends up in sku.
            SkuKey plain = SOLNOTECLicenseFiles.parse("A~B~C~D~E");
            Assert.False(plain.isEntry);
            Assert.Equal("A~B~C~D~E", plain.sku);

            Assert.Equal("1.2.3", SOLNOTECLicenseFiles.driverVersion(driver));
            // An assembly without a Version line gives an empty string.
            Assert.Equal("", SOLNOTECLicenseFiles.driverVersion(typeof(SOLNOTECFile).Assembly));
        }

        [Fact]
        public void FoldersAreListedClearedAndSearchedForFlags()
        {
            SOLNOTECLicenseFiles.ensureDirs();
            SOLNOTECLicenseFiles.writeFlag(LICENSE_SITE_FOLDER, "K~S");
            SOLNOTECLicenseFiles.writeFlag(LICENSE_SITE_FOLDER, "plain");

            // A two-part name already counts as an entry, while a name without a tilde does not.
            Assert.Equal(new[] { true, false }, SOLNOTECLicenseFiles.list(LICENSE_SITE_FOLDER).Select(f => f.isEntry));
            SOLNOTECLicenseFiles.clearFolder(LICENSE_SITE_FOLDER);
            Assert.Empty(SOLNOTECLicenseFiles.list(LICENSE_SITE_FOLDER));

            Assert.False(SOLNOTECLicenseFiles.flagExists(LICENSE_DEBUG_FOLDER, "X"));
            // Once LICENSE_ANY_FLAG is present, flagExists answers true for any name in that
            // folder, including "X".
            SOLNOTECFile.SetFlag(LICENSE_DEBUG_FOLDER, LICENSE_ANY_FLAG, true);
            Assert.True(SOLNOTECLicenseFiles.flagExists(LICENSE_DEBUG_FOLDER, "X"));

            Assert.False(SOLNOTECLicenseFiles.isDevelopment());
            SOLNOTECFile.SetFlag(LICENSE_DOMICILE_FOLDER, LICENSE_DEVELOPMENT_FLAG, true);
            Assert.True(SOLNOTECLicenseFiles.isDevelopment());
        }
    }
}

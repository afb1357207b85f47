using Crestron.SimplSharp;
using System;
using System.Security.Cryptography;
using System.Text;

namespace SOLNOTEC.License
{
    /// <summary>
    /// SOLNOTECLicenseKey static class.
    /// </summary>
    public static class SOLNOTECLicenseKey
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
        /// <para/> Gets the hexadecimal MAC of the control system.
        /// </summary>
        public static string MAC()
        {
            onConsole?.Invoke("SOLNOTECLicenseKey.MAC");

            try
            {
                // The address comes from adapter 0 only and is upper-cased so the key does not
                // depend on case.
                return CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0).ToUpper();
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECLicenseKey.MAC", e);
            }

            // On failure this returns empty, and the key is then derived from the driver name
            // alone.
            return String.Empty;
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Generates the licensing key from the driver identifier and MAC.
        /// </summary>
        public static string getKey(string dll, string mac)
        {
            onConsole?.Invoke("SOLNOTECLicenseKey.getKey(" + dll);

            try
            {
                // An exception from either step, such as a null argument, gives an empty key.
                // Callers compare against it and do not throw.
                return licensingKey(licensingHash(dll, mac));
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECLicenseKey.getKey", e);
            }

            return String.Empty;
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Hashes the caseless params, MD5.
        /// </summary>
        static string licensingHash(string file, string mac)
        {
            onConsole?.Invoke("SOLNOTECLicenseKey.licensingHash(" + file);

            // Both inputs are upper-cased, so the key is the same whatever case the driver name or
            // address is given in.
            string data = file.ToUpper() + SOLNOTECLicenseFlags.LICENSE_KEY_SALT + mac.ToUpper();
            Encoder encoder = Encoding.Unicode.GetEncoder();
            // Encoding.Unicode is UTF-16, which takes two bytes per char, so this buffer fits the
            // encoded data exactly.
            byte[] bytes = new Byte[data.Length * 2];
            encoder.GetBytes(data.ToCharArray(), 0, data.Length, bytes, 0, true);

            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

            // The provider is disposed through IDisposable once the hash has been formatted.
            using (md5 as IDisposable)
            {
                byte[] hash = md5.ComputeHash(bytes);
                StringBuilder sb = new StringBuilder();

                foreach (byte @byte in hash)
                {
                    // With two characters per byte, the 16-byte MD5 hash gives 32 characters, of
                    // which licensingKey uses 28.
                    sb.Append(@byte.ToString(SOLNOTECLicenseFlags.LICENSE_KEY_HEX));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Truncates the hash to 28 characters and formats it to a key of dash-separated groups of four.
        /// </summary>
        static string licensingKey(string hash)
        {
            onConsole?.Invoke("SOLNOTECLicenseKey.licensingKey");

            StringBuilder sb = new StringBuilder();
            int i;

            // Seven groups of four are taken from characters 0 to 27, giving
            // XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX, which is 34 characters.
            for (i = 0; i < 28; i += 4)
            {
                int ii = 0;

                for (ii = i; ii < 4 + i; ii++)
                {
                    sb.Append(hash[ii]);
                }

                // After the last group, ii reaches 28 and the loop breaks before adding a dash, so
                // there is no trailing '-'.
                if (ii == 28)
                {
                    break;
                }

                sb.Append('-');
            };

            return sb.ToString();
        }
    }
}

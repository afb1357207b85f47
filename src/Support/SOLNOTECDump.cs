using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Dumps serial buffers in hex - for following the protocol on the wire when a
    /// device is being bench-tested or won't do as it's being asked
    /// </summary>
    public static class SOLNOTECDump
    {
        /// <summary>
        /// Each byte takes three characters ("XX "), so 20 per line gives lines of about 60
        /// characters.
        /// </summary>
        private const int bytesPerLine = 20;

        /// <summary>
        /// Hex dump of a serial buffer, with 'lead' in front
        /// </summary>
        /// <param name="lead"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string Hex(string lead, string data)
        {
            return Hex(lead, SOLNOTECCopy.StringToBytes(data));
        }

        /// <summary>
        /// Hex dump of a serial buffer, with 'lead' in front - goes over bytesPerLine
        /// bytes to a new line rather than one line however long the buffer is, which
        /// gets unreadable in a bench test log
        /// </summary>
        /// <param name="lead"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string Hex(string lead, byte[] data)
        {
            if (lead == null)
                lead = string.Empty;

            if (data == null || data.Length == 0)
                return lead;

            // Ceiling division; 41 bytes makes 3 lines.
            var lines = (data.Length + bytesPerLine - 1) / bytesPerLine;

            // Room for the lead, "XX " per byte and the two-character line breaks, so the builder
            // doesn't have to grow.
            var builder = new StringBuilder(lead.Length + data.Length * 3 + lines * 2);

            builder.Append(lead);

            for (var i = 0; i < data.Length; i++)
            {
                if (i > 0)
                {
                    if (i % bytesPerLine == 0)
                    {
                        // Continuation lines are indented two spaces so they stand out under the
                        // lead.
                        builder.Append("\n  ");
                    }
                    else
                    {
                        builder.Append(' ');
                    }
                }

                builder.Append(data[i].ToString("X2"));
            }

            return builder.ToString();
        }
    }
}

using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// 
    /// </summary>
    public static class SOLNOTECCopy
    {
        //
        // S+ hands serial strings around as arrays of chars (0-255) - running them
        // through a text encoding would mangle any byte over 127
        //
        // a CHAR per byte in gives the byte back out again byte for byte
        //

        /// <summary>
        /// 
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string BytesToString(byte[] data)
        {
            if (data == null)
            {
                return string.Empty;
            }

            // One char per byte, 0 to 255, so StringToBytes() gives the very same bytes back.
            var output = new char[data.Length];

            for (var i = 0; i < data.Length; i++)
            {
                output[i] = (char)data[i];
            }

            return new string(output);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] StringToBytes(string data)
        {
            if (data == null)
            {
                return new byte[0];
            }

            var output = new byte[data.Length];

            for (var i = 0; i < data.Length; i++)
            {
                // Chars above 255 lose their high byte; only byte-valued strings survive the round
                // trip.
                output[i] = (byte)data[i];
            }

            return output;
        }

        //
        // '\x' is the C / SIMPL+ convention for a byte, so "\x27" comes out as "'"
        // and anything else passes through unchanged - unlike running the
        // bytes through the text encoding, which would mangle anything over 127
        //

        /// <summary>
        /// 
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string ToBinaryString(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(input.Length);

            for (var i = 0; i < input.Length; i++)
            {
                // Takes only a full four-character escape; a short or non-hex "\x" at the end
                // stays as literal text.
                if (input[i] == '\\' && (i + 3) < input.Length && input[i + 1] == 'x')
                {
                    int high = hexValueOf(input[i + 2]);
                    int low = hexValueOf(input[i + 3]);

                    if (high >= 0 && low >= 0)
                    {
                        // Two hex digits make one char from 0 to 255; "\x41" gives 'A'.
                        builder.Append((char)((high << 4) | low));
                        i += 3;

                        continue;
                    }
                }

                builder.Append(input[i]);
            }

            return builder.ToString();
        }

        private static int hexValueOf(char digit)
        {
            if (digit >= '0' && digit <= '9')
            {
                return digit - '0';
            }

            if (digit >= 'a' && digit <= 'f')
            {
                return digit - 'a' + 10;
            }

            if (digit >= 'A' && digit <= 'F')
            {
                return digit - 'A' + 10;
            }

            return -1;
        }
    }
}

using System.Numerics;

namespace xMYCep
{
    public class CustomInt128
    {
        private BigInteger value;
        private const int MaxStringLength = 45;

        public CustomInt128(BigInteger value)
        {
            this.value = value;
        }

        public override string ToString()
        {
            return value.ToString();
        }

        /// <summary>
        /// The input is padded with NULs to 45 characters and its UTF-8 bytes are read as a
        /// little-endian BigInteger. Its UTF-8 bytes, not its characters, may not exceed 45.
        /// </summary>
        public static CustomInt128 StringToCustomInt128(string input)
        {
            if (System.Text.Encoding.UTF8.GetByteCount(input) > MaxStringLength)
            {
                throw new ArgumentException($"Input string must not exceed {MaxStringLength} UTF-8 bytes.");
            }
            var inBytes = System.Text.Encoding.UTF8.GetBytes(input.PadRight(MaxStringLength, '\0'));
            return new CustomInt128(new BigInteger(inBytes));
        }

        public static string CustomInt128ToString(CustomInt128 customInt128)
        {
            var byteArray = customInt128.value.ToByteArray();
            // The byte array is padded or truncated to 45 bytes. Trailing NULs are then trimmed,
            // so NULs at the end of the original string are lost on the round trip.
            Array.Resize(ref byteArray, MaxStringLength);
            return System.Text.Encoding.UTF8.GetString(byteArray).TrimEnd('\0');
        }
    }
}

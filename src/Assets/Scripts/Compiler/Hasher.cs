using System.Globalization;
using System.IO.Hashing;
using System.Text;

namespace jalledex.basicIC10Compiler.Compiler
{
    public static class Hasher
    {
        /*
            Stationeers' HASH("..."): the CRC-32 of the UTF-8 text, as a signed 32-bit integer.
        */
        public static string Hash(string _text)
        {
            int hash = unchecked((int)Crc32.HashToUInt32(Encoding.UTF8.GetBytes(_text)));
            return hash.ToString(CultureInfo.InvariantCulture);
        }
    }
}

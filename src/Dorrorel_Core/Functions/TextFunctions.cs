using System.Text;

namespace Dorrorel_Core.Functions {
    public static class TextFunctions {
        /// <summary>
        /// Renders bytes for logs: printable ASCII (0x20 to 0x7E) stays as its character, every
        /// other byte becomes two upper-case hex digits in angle brackets, e.g. "AB&lt;0D&gt;&lt;0A&gt;".
        /// </summary>
        public static string ByteArrayToMixAscii(byte[] bytes) {
            var text = new StringBuilder(bytes.Length);
            foreach (var b in bytes) {
                if (b >= 0x20 && b <= 0x7E) text.Append((char) b);
                else text.Append('<').Append(b.ToString("X2")).Append('>');
            }

            return text.ToString();
        }
    }
}

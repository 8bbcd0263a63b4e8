/*
 * Turns text into UTF-8 bytes and passes null through as null.
 */
using System.Text;

namespace RENRILIO.CoreLib.Utils
{
    public static class BytesParser
    {
        public static byte[] ConvertTextByUTF8(string text) => text == null ? null : Encoding.UTF8.GetBytes(text);
    }
}

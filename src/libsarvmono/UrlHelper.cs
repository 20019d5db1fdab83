/*
 * Percent-encodes text for use as a URL query value, treating null as empty.
 */
using System;

namespace libsarvmono
{
    public class UrlHelper
    {
        public static string Encode(string texto)
        {
            return Uri.EscapeDataString(texto ?? string.Empty);
        }
    }
}

/*
 * Picks a text encoding from a Content-Type value by reading its charset parameter, falling back
 * to UTF-8 when the value is null or empty, has no charset, or names an encoding the runtime
 * rejects.
 */
using System.Linq;
using System.Text;

namespace obvoVio.ReportingServices.Plugin
{
    public static class EncodingHelper
    {
        public static Encoding GetRequestEncoding(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return Encoding.UTF8; // fallback
            }

            // Parameters are split on ';' and trimmed, and the first starting with charset= in any
            // letter case wins; text/html; charset=ISO-8859-1 yields ISO-8859-1.
            var charsetPart = contentType
                .Split(';')
                .Select(part => part.Trim())
                .FirstOrDefault(part => part.StartsWith("charset=", StringComparison.OrdinalIgnoreCase));

            if (charsetPart != null)
            {
                var encodingName = charsetPart.Substring("charset=".Length);
                try
                {
                    return Encoding.GetEncoding(encodingName);
                }
                catch (ArgumentException)
                {
                    // Unsupported encoding name, fallback
                    Console.WriteLine($"Unsupported encoding: {encodingName}");
                    return Encoding.UTF8;
                }
            }
            return Encoding.UTF8;
        }
    }
}

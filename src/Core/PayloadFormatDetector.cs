/*
 * Picks XML or JSON for a file. A forced format always wins; otherwise the extension decides, and
 * only an unrecognized extension makes Sniff open the file to read its first non-whitespace
 * character. IsKnownExtension answers whether the extension alone fits the requested format.
 */
namespace XmlAnonymizer.Core;

/// <summary>
/// Decide se un file e' XML o JSON: prima per estensione (veloce, copre il caso comune), poi, se serve, per
/// contenuto (cerca il primo carattere non-spazio: '&lt;' significa XML, '{' o '[' significano JSON).
/// </summary>
public static class PayloadFormatDetector
{
    /// <summary>
    /// Lookups ignore case, so ".XML" or ".Json" match too.
    /// </summary>
    private static readonly HashSet<string> XmlExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".xml", ".xsd", ".xsl", ".xslt", ".xhtml", ".svg", ".config", ".wsdl", ".rss", ".atom"
    };

    private static readonly HashSet<string> JsonExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".json"
    };

    public static bool IsKnownExtension(string path, PayloadFormat forced)
    {
        var extension = Path.GetExtension(path);
        return forced switch
        {
            PayloadFormat.Xml => XmlExtensions.Contains(extension),
            PayloadFormat.Json => JsonExtensions.Contains(extension),
            _ => XmlExtensions.Contains(extension) || JsonExtensions.Contains(extension)
        };
    }

    public static PayloadFormat Detect(string path, PayloadFormat forced)
    {
        if (forced != PayloadFormat.Auto) return forced;

        var extension = Path.GetExtension(path);
        if (XmlExtensions.Contains(extension)) return PayloadFormat.Xml;
        if (JsonExtensions.Contains(extension)) return PayloadFormat.Json;

        // Sniff gives null for an empty file or an unexpected first character, which becomes an
        // error pointing the user to --format.
        return Sniff(path) ?? throw new InvalidOperationException(
            "formato non riconosciuto: ne' XML ne' JSON. Forza il formato con --format xml|json.");
    }

    private static PayloadFormat? Sniff(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);

        // Only the first 512 characters are examined, so a file opening with more whitespace than
        // that is treated as unrecognized.
        var chunk = new char[512];
        var read = reader.Read(chunk, 0, chunk.Length);

        for (var index = 0; index < read; index++)
        {
            var c = chunk[index];
            // U+FEFF is skipped like whitespace so a leading byte-order mark never decides the
            // format.
            if (char.IsWhiteSpace(c) || c == '\uFEFF') continue;
            return c switch
            {
                '<' => PayloadFormat.Xml,
                '{' or '[' => PayloadFormat.Json,
                _ => null
            };
        }

        return null;
    }
}

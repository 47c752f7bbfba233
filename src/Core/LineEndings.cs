namespace XmlAnonymizer.Core;

/// <summary>
/// Fine riga del file sorgente. Il motore XML le conserva gia' tutte per
/// costruzione: il writer non le tocca mai e il resto del documento non le
/// contiene. Quello JSON ricostruisce l'output da zero, quindi il separatore
/// va portato dietro in modo esplicito e — come si fa per il BOM — non raddoppiato.
///
/// Un singolo CR non viene trattato: nessuno lo usa e mescolarlo con LF
/// renderebbe l'output peggiore rispetto all'input.
/// </summary>
internal static class LineEndings
{
    public const string CrLf = "\r\n";
    public const string Lf = "\n";

    /// <summary>Separatore prevalente. LF se il file non ha CRLF.</summary>
    public static string Detect(string text) =>
        text.Contains(CrLf, StringComparison.Ordinal) ? CrLf : Lf;

    /// <summary>
    /// Stessa regola per i byte grezzi, senza decodificare l'intero buffer sul
    /// Large Object Heap.
    /// </summary>
    public static string Detect(ReadOnlySpan<byte> bytes)
    {
        // UTF-16 non si decodifica byte a byte; comune a Windows e' terminare
        // la riga con 0D 00 0A 00 e non con il semplice 0D 0A gia' visto.
        for (var i = 0; i < bytes.Length - 1; i++)
        {
            // The loop stops one byte early, so bytes[i + 1] is always in range. The third byte is
            // range-checked explicitly. UTF-16LE CRLF is 0D 00 0A 00.
            if (bytes[i] != 0x0D)
                continue;

            if (bytes[i + 1] == 0x0A)
                return CrLf;

            if (bytes[i + 1] == 0x00 && i + 2 < bytes.Length && bytes[i + 2] == 0x0A)
                return CrLf;
        }

        return Lf;
    }
}

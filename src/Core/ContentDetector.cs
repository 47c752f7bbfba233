using System.Text.RegularExpressions;
using XmlAnonymizer.Configuration;
using XmlAnonymizer.Strategies;

namespace XmlAnonymizer.Core;

/// <summary>
/// Scansiona il TESTO libero alla ricerca di valori sensibili riconoscibili per pattern di forma (email, IBAN,
/// codici fiscali, carte di credito, partite IVA, indirizzi IP, telefoni). Complementare all'anonimizzazione
/// per NOME di elemento/proprieta': cattura il dato all'origine, ma per forma generica, non per contesto.
/// Ogni match viene opzionalmente CONVALIDATO (es. controllo di cifra di controllo dell'IBAN): e' questo che
/// abbatte i falsi positivi dei pattern puramente numerici (partita IVA, carta, telefoni).
/// </summary>
public sealed class ContentDetector
{
    private readonly List<Detector> _detectors = [];

    public bool HasAny => _detectors.Count > 0;

    public ContentDetector(AnonymizerSettings settings)
    {
        void Add(string key, SensitiveCategory category, string pattern, Func<string, bool>? validate, bool enabledByDefault)
        {
            // A key present in ContentDetectors overrides the default either way. A missing key
            // falls back to enabledByDefault.
            var enabled = settings.ContentDetectors.TryGetValue(key, out var configured) ? configured : enabledByDefault;
            if (!enabled) return;

            _detectors.Add(new Detector(key, category,
                new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant), validate));
        }

        // Nell'ordine di precedenza: le posizioni gia' coperte da un detector precedente non vengono riassegnate.
        // Per l'IBAN e' tollerato un singolo spazio tra i caratteri, per gestirne la scrittura a gruppi.
        Add("Email", SensitiveCategory.Email, @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}", null, enabledByDefault: true);
        Add("Iban", SensitiveCategory.Iban, @"\b[A-Za-z]{2}\d{2}(?:[ ]?[A-Za-z0-9]){11,30}\b", ItalianCodes.IsValidIban, enabledByDefault: true);
        Add("FiscalCode", SensitiveCategory.FiscalCode, @"\b[A-Za-z]{6}\d{2}[A-Za-z]\d{2}[A-Za-z]\d{3}[A-Za-z]\b", ItalianCodes.IsValidFiscalCode, enabledByDefault: true);
        Add("CreditCard", SensitiveCategory.CreditCard, @"\b(?:\d[ \-]?){12,18}\d\b", ItalianCodes.IsValidLuhn, enabledByDefault: true);

        // Partita IVA: solo se convalidata da ItalianCodes.IsValidVatNumber. Senza questo, gli
        // undici-cifre di PNR/biglietti/billing-address/quantita'/durate venivano dichiarati tutti come Partita IVA.
        Add("VatNumber", SensitiveCategory.VatNumber, @"\b(?:IT[ ]?)?\d{11}\b", ItalianCodes.IsValidVatNumber, enabledByDefault: true);
        Add("IpAddress", SensitiveCategory.IpAddress, @"\b(?:\d{1,3}\.){3}\d{1,3}\b", IsValidIpv4, enabledByDefault: false);

        // Telefono italiano: prefisso +39/0039 facoltativo, poi numero 3xx con separatori facoltativi; la
        // convalida richiede un totale di cifre plausibile per un telefono (da 9 a 14), cosi' da escludere
        // codici piu' lunghi. Disattivabile impostando "Phone": false.
        Add("Phone", SensitiveCategory.Phone,
            @"(?:(?:\+|00)[ ]?39[ .\-]?|\b)3\d{2}[ .\-]?\d{3}[ .\-]?\d{3,4}\b",
            IsPlausiblePhone, enabledByDefault: true);
    }

    private static bool IsValidIpv4(string value)
    {
        var parts = value.Split('.');
        if (parts.Length != 4) return false;

        return parts.All(p => p.Length is > 0 and <= 3 && int.TryParse(p, out var n) && n <= 255);
    }

    /// <summary>
    /// Prefix digits count too. "+39 333 123 4567" has 12 digits and passes, while a bare "333 123
    /// 45" has only 8 and fails.
    /// </summary>
    private static bool IsPlausiblePhone(string value) =>
        value.Count(char.IsAsciiDigit) is >= 9 and <= 14;

    public IReadOnlyList<ContentDetection> Detect(string? text)
    {
        // Null, empty or whitespace-only text returns an empty list without running any pattern.
        if (_detectors.Count == 0 || string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<ContentDetection>();
        }

        // Maschera delle posizioni gia' coperte, cosi' nessun match si sovrappone a uno precedente.
        var covered = new bool[text.Length];
        var detections = new List<ContentDetection>();

        foreach (var detector in _detectors)
        {
            foreach (Match match in detector.Pattern.Matches(text))
            {
                // Zero-length matches are skipped because they would cover nothing.
                if (match.Length == 0) continue;

                var value = match.Value;
                if (detector.Validate is not null && !detector.Validate(value))
                {
                    // Recupero parziale: il dato puo' essere seguito dal successivo separato solo da uno spazio, e
                    // il pattern tollerante produce un unico token che non convalida nel complesso. Invece di
                    // scartare l'intero match, si toglie un token alla volta dalla fine finche' non si trova un
                    // prefisso valido.
                    var trimmed = TrimToValid(value, detector.Validate);
                    if (trimmed is null) continue;
                    value = trimmed;
                }

                var start = match.Index;
                // The end is computed from the possibly trimmed value, not from the match. A
                // trimmed value is always a prefix, so the start stays at match.Index. For
                // example, a 30-character match at index 10 trimmed to 27 characters covers 10 to
                // 36.
                var end = match.Index + value.Length;

                var conflict = false;
                // One already-covered position rejects the whole match. An overlapping match is
                // never cut down to its uncovered part.
                for (var i = start; i < end; i++)
                {
                    if (!covered[i]) continue;
                    conflict = true;
                    break;
                }
                if (conflict) continue;

                for (var i = start; i < end; i++) covered[i] = true;
                // The stored value may be shorter than match.Value when TrimToValid recovered a
                // prefix.
                detections.Add(new ContentDetection(start, value.Length, detector.Category, value));
            }
        }

        // Detections are collected detector by detector, so they must be sorted here to come back
        // in text order.
        detections.Sort(static (a, b) => a.Index.CompareTo(b.Index));
        return detections;
    }

    /// <summary>
    /// Toglie token finali (separati da spazio) finche' il prefisso rimanente non passa la convalida
    /// (checksum IBAN, Luhn, ecc.), o ritorna null se nessun prefisso e' convalidabile.
    /// </summary>
    private static string? TrimToValid(string value, Func<string, bool> validate)
    {
        var current = value;

        while (true)
        {
            var lastSpace = current.LastIndexOf(' ');
            // A result of -1 means there is no space left, and 0 means only a leading space.
            // Either way no shorter non-empty prefix exists, so the match is dropped.
            if (lastSpace <= 0) return null;

            current = current[..lastSpace].TrimEnd();
            if (current.Length == 0) return null;
            if (validate(current)) return current;
        }
    }

    private sealed record Detector(string Key, SensitiveCategory Category, Regex Pattern, Func<string, bool>? Validate);
}

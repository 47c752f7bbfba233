using System.Numerics;
using System.Text;

namespace XmlAnonymizer.Strategies;

/// <summary>
/// Costruzione e validazione matematica dei codici italiani:
/// codice fiscale persona fisica, partita IVA, IBAN italiano,
/// carte di pagamento.
///
/// I codici di controllo vengono ricalcolati dopo l'offuscamento,
/// così il risultato supera la validazione algoritmica di qualunque
/// controparte contrattuale.
/// </summary>
public static class ItalianCodes
{
    /// <summary>Mese nascita -> lettera, come da tabella agenzia delle entrate.</summary>
    public const string MonthLetters = "ABCDEHLMPRST";

    /// <summary>Valori delle cifre/lettere nelle posizioni dispari (1-indexed).</summary>
    private static readonly int[] OddValues =
    [
        1, 0, 5, 7, 9, 13, 15, 17, 19, 21,
        2, 4, 18, 20, 11, 3, 6, 8, 12, 14,
        16, 10, 22, 25, 24, 23,
    ];

    /// <summary>
    /// Digits index the table by their value and letters by their offset from 'A', so '0' and 'A'
    /// share an entry. -1 marks any other character, lower case included.
    /// </summary>
    private static int OddValue(char c)
        => c is >= '0' and <= '9' ? OddValues[c - '0'] : c is >= 'A' and <= 'Z' ? OddValues[c - 'A'] : -1;

    /// <summary>
    /// '0'..'9' give 0..9 and 'A'..'Z' give 0..25.
    /// </summary>
    private static int EvenValue(char c)
        => c is >= '0' and <= '9' ? c - '0' : c is >= 'A' and <= 'Z' ? c - 'A' : -1;

    /// <summary>
    /// Carattere di controllo del codice fiscale, dati i primi 15.
    /// </summary>
    public static char FiscalCodeCheckChar(string first15)
    {
        // Longer input is accepted, and only its first 15 characters count.
        if (first15.Length < 15)
        {
            throw new ArgumentException("Servono 15 caratteri.", nameof(first15));
        }

        int sum = 0;
        for (int i = 0; i < 15; i++)
        {
            char c = char.ToUpperInvariant(first15[i]);
            // 0-indexed: pari = posizioni dispari del testo (1-indexed).
            int value = (i % 2 == 0) ? OddValue(c) : EvenValue(c);
            if (value < 0)
            {
                throw new ArgumentException($"Carattere non valido nel codice fiscale: '{c}'.");
            }
            sum += value;
        }
        // The letter comes from the sum mod 26: a sum of 53 gives 53 % 26 = 1, that is 'B'.
        return (char)('A' + (sum % 26));
    }

    /// <summary>Verifica formato e carattere di controllo.</summary>
    public static bool IsValidFiscalCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string c = value.Trim().ToUpperInvariant();
        if (c.Length != 16)
        {
            return false;
        }
        // After trimming and upper-casing, only ASCII A-Z and 0-9 pass, so lower-case input can
        // also be valid.
        foreach (char ch in c)
        {
            if (!char.IsAsciiLetterUpper(ch) && !char.IsAsciiDigit(ch))
            {
                return false;
            }
        }
        try
        {
            return FiscalCodeCheckChar(c[..15]) == c[15];
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Codice a 3 lettere da cognome: solo consonanti, riempite con le
    /// vocali, poi X.
    /// </summary>
    public static string SurnameCode(string surname) => NameCode(surname, isGivenName: false);

    /// <summary>
    /// Come il cognome, ma per il nome: se ha più di 3 consonanti si
    /// prendono la 1ª, la 3ª e la 4ª.
    /// </summary>
    public static string GivenNameCode(string givenName) => NameCode(givenName, isGivenName: true);

    private static string NameCode(string input, bool isGivenName)
    {
        var consonants = new StringBuilder();
        var vowels = new StringBuilder();
        string upper = input.ToUpperInvariant();
        foreach (char c in upper)
        {
            // Characters outside ASCII A-Z are dropped before coding, including accented letters,
            // spaces and apostrophes.
            if (!char.IsAsciiLetterUpper(c))
            {
                continue;
            }
            if ("AEIOU".Contains(c))
            {
                vowels.Append(c);
            }
            else
            {
                consonants.Append(c);
            }
        }

        var result = new StringBuilder();
        // With four or more consonants, "Francesco" (F R N C S C) gives "FNC". The surname path
        // never takes this branch.
        if (isGivenName && consonants.Length >= 4)
        {
            result.Append(consonants[0]).Append(consonants[2]).Append(consonants[3]);
        }
        else
        {
            // Consonants come first, then vowels: "Luca" gives LC + UA, which is cut to "LCU".
            result.Append(consonants).Append(vowels);
        }
        // Short names are padded: "Lo" gives "LOX", and an input with no ASCII letters gives
        // "XXX".
        while (result.Length < 3)
        {
            result.Append('X');
        }
        return result.ToString()[..3];
    }

    /// <summary>
    /// Costruisce il codice fiscale. <paramref name="cadastralCode"/> è
    /// il codice catastale del comune (4 caratteri, es. "H501").
    /// </summary>
    public static string BuildFiscalCode(string surname, string givenName, DateTime birthDate, bool female, string cadastralCode)
    {
        string namePart =
            SurnameCode(surname) +
            GivenNameCode(givenName);
        // Data: YY + lettera mese + giorno (+40 per femmine).
        int day = birthDate.Day + (female ? 40 : 0);
        // A woman born on 7 March 1985 gives "85C47". Only the last two digits of the year are
        // kept.
        string datePart =
            (birthDate.Year % 100).ToString("00") +
            MonthLetters[birthDate.Month - 1] +
            day.ToString("00");

        // Six name letters, five date characters and a four-character cadastral code make the 15
        // characters the check letter needs, for 16 in all.
        string payload = namePart + datePart + cadastralCode.ToUpperInvariant();
        return payload + FiscalCodeCheckChar(payload);
    }

    /// <summary>Somma di controllo della partita IVA italiana (10 cifre).</summary>
    public static int VatCheckDigit(string first10)
    {
        if (first10.Length < 10)
        {
            throw new ArgumentException("Servono 10 cifre.", nameof(first10));
        }

        int sum = 0;
        for (int i = 0; i < 10; i++)
        {
            if (first10[i] is < '0' or > '9')
            {
                throw new ArgumentException("Sono ammesse solo cifre.", nameof(first10));
            }
            int d = first10[i] - '0';
            // Indexes 0, 2, ... (odd positions when counted from 1) are added as they are. The
            // others are doubled, and 9 is taken off above 9: 7 -> 14 -> 5.
            if (i % 2 == 0)
            {
                sum += d;
            }
            else
            {
                int doubled = d * 2;
                sum += doubled > 9 ? doubled - 9 : doubled;
            }
        }
        // The outer % 10 turns a sum already ending in 0 into check digit 0 rather than 10.
        return (10 - (sum % 10)) % 10;
    }

    /// <summary>Verifica una partita IVA italiana di 11 cifre.</summary>
    public static bool IsValidVatNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        // Every non-digit is thrown away, so spaces or a leading "IT" don't make the number
        // invalid.
        string digits = new string(value.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length != 11)
        {
            return false;
        }
        return VatCheckDigit(digits[..10]) == digits[10] - '0';
    }

    /// <summary>
    /// Carattere di controllo del BBAN italiano, dati i primi 22 alfanumerici.
    /// </summary>
    public static char ItalianBbanCheckChar(string bban22)
    {
        if (bban22.Length < 22)
        {
            throw new ArgumentException("Servono 22 caratteri.", nameof(bban22));
        }

        int sum = 0;
        for (int i = 0; i < 22; i++)
        {
            char c = char.ToUpperInvariant(bban22[i]);
            // Uses the same odd/even values and mod 26 as the fiscal-code check letter, here over
            // 22 characters.
            int value = (i % 2 == 0) ? OddValue(c) : EvenValue(c);
            if (value < 0)
            {
                throw new ArgumentException($"Carattere non valido nel BBAN: '{c}'.");
            }
            sum += value;
        }
        return (char)('A' + (sum % 26));
    }

    /// <summary>
    /// Due cifre di controllo per un IBAN, dato BBAN (alfanumerico)
    /// e codice paese (ramo mod-97 dell'IBAN).
    /// </summary>
    public static string IbanCheckDigits(string countryCode, string bban)
    {
        // The country code and "00" go after the BBAN. Letters become two-digit numbers (A = 10
        // ... Z = 35), so "IT" becomes "1829".
        string rearranged = (bban + countryCode.ToUpperInvariant() + "00").ToUpperInvariant();
        var numeric = new StringBuilder(rearranged.Length * 2);
        foreach (char c in rearranged)
        {
            if (char.IsAsciiDigit(c))
            {
                numeric.Append(c);
            }
            else if (char.IsAsciiLetterUpper(c))
            {
                numeric.Append((c - 'A' + 10).ToString());
            }
            else
            {
                throw new ArgumentException($"Carattere non valido nell'IBAN: '{c}'.");
            }
        }

        // BigInteger is used because the converted string easily runs past 30 digits.
        int remainder = (int)(BigInteger.Parse(numeric.ToString()) % 97);
        // The remainder lies in 0..96, so check lies in 2..98 and "00" always gives two digits: 5
        // becomes "05".
        int check = 98 - remainder;
        return check.ToString("00");
    }

    /// <summary>Verifica un IBAN (mod 97 / ISO 7064).</summary>
    public static bool IsValidIban(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Si tengono solo lettere e cifre: spazi e separatori sono
        // ignorati in silenzio, lettere o cifre non ASCII invalidano.
        string iban = new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (iban.Length is < 15 or > 34)
        {
            return false;
        }
        if (!char.IsAsciiLetterUpper(iban[0]) || !char.IsAsciiLetterUpper(iban[1]))
        {
            return false;
        }
        if (!char.IsAsciiDigit(iban[2]) || !char.IsAsciiDigit(iban[3]))
        {
            return false;
        }

        // Moving country and check digits to the end leaves a valid IBAN with remainder 1 mod 97.
        string rearranged = iban[4..] + iban[..4];
        var numeric = new StringBuilder(rearranged.Length * 2);
        foreach (char c in rearranged)
        {
            if (char.IsAsciiDigit(c))
            {
                numeric.Append(c);
            }
            else if (char.IsAsciiLetterUpper(c))
            {
                numeric.Append((c - 'A' + 10).ToString());
            }
            else
            {
                return false;
            }
        }
        return BigInteger.Parse(numeric.ToString()) % 97 == 1;
    }

    /// <summary>
    /// Cifra di controllo di una payload numerica secondo l'algoritmo di
    /// Luhn (raddoppio a partire da destra sulle cifre in posizione pari).
    /// </summary>
    public static int LuhnCheckDigit(string payload)
    {
        int sum = 0;
        // Sulla payload la cifra di controllo andrà in fondo, quindi
        // l'indicizzazione si conta da destra.
        for (int i = 0; i < payload.Length; i++)
        {
            // A non-digit falls outside 0..9 here because it is read as the char minus '0'.
            int d = payload[payload.Length - 1 - i] - '0';
            if (d is < 0 or > 9)
            {
                throw new ArgumentException("Sono ammesse solo cifre.", nameof(payload));
            }
            // i = 0 is the rightmost payload digit, next to the future check digit, so it is the
            // one doubled: payload "7992739871" gives check digit 3.
            if (i % 2 == 0)
            {
                d *= 2;
                if (d > 9)
                {
                    d -= 9;
                }
            }
            sum += d;
        }
        return (10 - (sum % 10)) % 10;
    }

    /// <summary>Verifica un numero con algoritmo di Luhn (carte di pagamento, ecc.).</summary>
    public static bool IsValidLuhn(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        string digits = new string(value.Where(char.IsAsciiDigit).ToArray());
        // Separators are stripped first, and only 12 to 19 remaining digits are accepted.
        if (digits.Length is < 12 or > 19)
        {
            return false;
        }
        // The last digit is the check digit and is left out of the recomputation.
        return LuhnCheckDigit(digits[..^1]) == digits[^1] - '0';
    }
}

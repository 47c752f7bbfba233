/*
 * Builds realistic substitute values for sensitive data. TryGenerate picks a generator by
 * category, and every random choice is drawn from the DeterministicRng the caller supplies, so the
 * same generator state always yields the same pseudonym. Most generators look at the original
 * value only for its layout: letter case, country prefix, spacing, digit positions, date format or
 * number of decimals. Settings supply the e-mail domain and the date options. A null result means
 * no substitute was produced, for special categories, passwords, IPv6 addresses, unparseable dates
 * and unlisted categories, and the caller must choose another replacement.
 */
using XmlAnonymizer.Configuration;
using XmlAnonymizer.Core;
using XmlAnonymizer.Strategies;

namespace XmlAnonymizer.Strategies;

/// <summary>
/// Replaces a sensitive value with a synthetic one that looks realistic and
/// stays usable (valid fiscal codes, IBANs, card numbers...).
/// </summary>
public sealed class PseudonymFactory
{
    /// <summary>
    /// Tried in this order; the first format that parses the whole trimmed value is also used to
    /// write the result, so the output keeps the input's date layout.
    /// </summary>
    private static readonly string[] DateFormats =
    [
        "yyyy-MM-dd", "dd/MM/yyyy", "dd-MM-yyyy", "dd.MM.yyyy", "yyyyMMdd", "yyyy/MM/dd",
        "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff", "yyyy-MM-ddTHH:mm:sszzz",
        "yyyy-MM-dd HH:mm:ss"
    ];

    private readonly AnonymizerSettings _settings;

    public PseudonymFactory(AnonymizerSettings settings) => _settings = settings;

    /// <summary>Produces a pseudonym for the category, or <c>null</c> when no
    /// realistic substitute can be derived from the original value.</summary>
    public string? TryGenerate(SensitiveCategory category, string original, DeterministicRng rng)
    {
        // These categories never get a pseudonym, even when a generator exists for a related
        // category.
        if (CategoryInfo.IsSpecialCategory(category) || category == SensitiveCategory.Password)
        {
            return null;
        }

        return category switch
        {
            SensitiveCategory.GivenName => PickGivenName(rng),
            SensitiveCategory.Surname => rng.Pick(PseudonymData.Surnames),
            SensitiveCategory.FullName => $"{PickGivenName(rng)} {rng.Pick(PseudonymData.Surnames)}",
            SensitiveCategory.CompanyName => Company(rng),
            SensitiveCategory.FiscalCode => FiscalCode(original, rng),
            SensitiveCategory.VatNumber => VatNumber(original, rng),
            SensitiveCategory.Iban => Iban(original, rng),
            SensitiveCategory.CreditCard => CreditCard(original, rng),
            SensitiveCategory.Email => Email(rng),
            SensitiveCategory.Phone => Phone(original, rng),
            SensitiveCategory.Username => Username(rng),
            SensitiveCategory.Address => Address(rng),
            SensitiveCategory.City => rng.Pick(PseudonymData.Comuni).Name,
            SensitiveCategory.BirthPlace => rng.Pick(PseudonymData.Comuni).Name,
            SensitiveCategory.PostalCode => rng.Pick(PseudonymData.Comuni).PostalCode,
            SensitiveCategory.Province => rng.Pick(PseudonymData.Comuni).Province,
            SensitiveCategory.BirthDate => BirthDate(original, rng),
            SensitiveCategory.IpAddress => IpAddress(original, rng),
            SensitiveCategory.Salary => Numeric(original, rng),
            SensitiveCategory.GeoCoordinates => GeoCoordinate(original, rng),
            SensitiveCategory.NationalId or SensitiveCategory.IdDocument or SensitiveCategory.BankAccount
                => FormatPreserving(original, rng),
            _ => null
        };
    }

    private static string PickGivenName(DeterministicRng rng) =>
        rng.NextBool() ? rng.Pick(PseudonymData.MaleNames) : rng.Pick(PseudonymData.FemaleNames);

    private static string Company(DeterministicRng rng)
    {
        // Half of the names carry a qualifier between the surname and the company suffix.
        var name = rng.NextBool() ? $"{rng.Pick(PseudonymData.Surnames)} {rng.Pick(PseudonymData.CompanyQualifiers)}" : rng.Pick(PseudonymData.Surnames);
        return $"{name} {rng.Pick(PseudonymData.CompanySuffixes)}";
    }

    private static string Address(DeterministicRng rng) =>
        $"{rng.Pick(PseudonymData.StreetTypes)} {rng.Pick(PseudonymData.StreetNames)} {rng.Next(1, 200)}";

    private string Email(DeterministicRng rng)
    {
        var first = PickGivenName(rng).ToLowerInvariant();
        var last = rng.Pick(PseudonymData.Surnames).ToLowerInvariant();
        // A blank domain setting falls back to example.com; a configured domain is trimmed before
        // use.
        var domain = string.IsNullOrWhiteSpace(_settings.PseudonymEmailDomain) ? "example.com" : _settings.PseudonymEmailDomain.Trim();
        return $"{first}.{last}{rng.Next(10, 100)}@{domain}";
    }

    private static string Username(DeterministicRng rng)
    {
        var first = PickGivenName(rng).ToLowerInvariant();
        var last = rng.Pick(PseudonymData.Surnames).ToLowerInvariant();
        return $"{first[..1]}{last}{rng.Next(10, 100)}";
    }

    private static string FiscalCode(string original, DeterministicRng rng)
    {
        var surname = rng.Pick(PseudonymData.Surnames);
        var female = rng.NextBool();
        var given = female ? rng.Pick(PseudonymData.FemaleNames) : rng.Pick(PseudonymData.MaleNames);
        var comune = rng.Pick(PseudonymData.Comuni);
        var year = rng.Next(1940, 2006);
        var month = rng.Next(1, 13);
        // The day is bounded by the days in the drawn month, so February of a non-leap year never
        // reaches 29.
        var day = rng.Next(1, DateTime.DaysInMonth(year, month) + 1);
        // The code is built from fresh random parts that have nothing to do with the original
        // person.
        var fiscalCode = ItalianCodes.BuildFiscalCode(surname, given, new DateTime(year, month, day), female, comune.CadastralCode);
        // Lower case is used only when the input has lower-case letters and no upper-case ones;
        // mixed-case or all-upper input gets the upper-case code.
        var lowerInput = original.Any(char.IsLower) && !original.Any(char.IsUpper);
        return lowerInput ? fiscalCode.ToLowerInvariant() : fiscalCode;
    }

    private static string VatNumber(string original, DeterministicRng rng)
    {
        var digits = rng.Digits(10);
        var number = digits + ItalianCodes.VatCheckDigit(digits).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var trimmed = original.Trim();
        // The original's first two characters are reused as written, so an input such as
        // "it0123..." keeps its lower-case prefix; without the prefix only the 11 digits are
        // returned.
        return trimmed.StartsWith("IT", StringComparison.OrdinalIgnoreCase) ? trimmed[..2] + number : number;
    }

    private static string Iban(string original, DeterministicRng rng)
    {
        // Spaces and punctuation are dropped and letters upper-cased before the country is read,
        // so "de 12..." yields DE.
        var normalized = new string(original.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        var country = normalized.Length >= 2 && char.IsAsciiLetterUpper(normalized[0]) && char.IsAsciiLetterUpper(normalized[1])
            ? normalized[..2]
            : "IT";

        string bban;
        if (country == "IT")
        {
            // Italian BBAN: one check character, then 5, 5 and 12 random digits, 23 characters in
            // all, giving a 27-character IBAN.
            var abi = rng.Digits(5);
            var cab = rng.Digits(5);
            var accountDigits = rng.Digits(12);
            var body = abi + cab + accountDigits;
            var checkChar = ItalianCodes.ItalianBbanCheckChar(body);
            bban = checkChar + body;
        }
        else
        {
            // Other countries reuse the input's cleaned length when it lies between 15 and 34,
            // otherwise 22; subtracting 4 leaves room for the country code and check digits, so a
            // 22-character input gets an 18-digit BBAN and a 22-character IBAN.
            var length = normalized.Length is >= 15 and <= 34 ? normalized.Length : 22;
            bban = rng.Digits(length - 4);
        }

        var checkDigits = ItalianCodes.IbanCheckDigits(country, bban);
        var iban = country + checkDigits + bban;

        // Preserve the input grouping (SWIFT groups of 4).
        if (original.Contains(' '))
        {
            // Any space in the input triggers grouping by four, whatever grouping the input
            // actually used.
            var sb = new System.Text.StringBuilder();
            for (var i = 0; i < iban.Length; i++)
            {
                if (i > 0 && i % 4 == 0)
                {
                    sb.Append(' ');
                }
                sb.Append(iban[i]);
            }
            return sb.ToString();
        }

        return iban;
    }

    private static string CreditCard(string original, DeterministicRng rng)
    {
        // Fixed four-digit prefix plus 11 random digits plus the Luhn digit makes 16 digits.
        const string network = "4000";
        var body = network + rng.Digits(16 - network.Length - 1);
        var fullNumber = body + ItalianCodes.LuhnCheckDigit(body).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return ApplyDigitLayout(original, fullNumber);
    }

    /// <summary>Reuses the separators/grouping of the original value.</summary>
    private static string ApplyDigitLayout(string original, string digits)
    {
        // The layout is reused only when digit counts match: "1234-5678-9012-3456" has 16 digits,
        // so its dashes are kept, while a 15-digit input gets the bare 16 digits.
        if (original.Count(char.IsAsciiDigit) != digits.Length)
        {
            return digits;
        }
        var sb = new System.Text.StringBuilder(original.Length);
        var index = 0;
        foreach (var ch in original)
        {
            sb.Append(char.IsAsciiDigit(ch) ? digits[index++] : ch);
        }
        return sb.ToString();
    }

    private static string Phone(string original, DeterministicRng rng)
    {
        // Italian mobile numbers always start by 3.
        var number = "3" + rng.Next(20, 90).ToString(System.Globalization.CultureInfo.InvariantCulture) + rng.Digits(7);
        // Number is "3", a two-digit block and 7 digits, ten digits in all.
        var trimmed = original.Trim();
        // Only the prefix style of the input is mirrored; the country code is always 39 whatever
        // the original carried.
        if (trimmed.StartsWith('+'))
        {
            return $"+39 {number}";
        }
        return trimmed.StartsWith("00") ? $"0039 {number}" : number;
    }

    private static string? IpAddress(string original, DeterministicRng rng)
    {
        // Any colon counts as IPv6.
        if (original.Contains(':'))
        {
            return null; // IPv6: keep the generic replacement
        }
        return $"203.0.113.{rng.Next(1, 255)}"; // RFC 5737 documentation range
    }

    private static string Numeric(string original, DeterministicRng rng)
    {
        var sb = new System.Text.StringBuilder(original.Length);
        var first = true;
        foreach (var ch in original)
        {
            if (char.IsAsciiDigit(ch))
            {
                // The first digit is drawn from a range starting at 1, so no leading zero appears;
                // "1.250,00" keeps its length, dot and comma with new digits.
                sb.Append((char)('0' + (first ? rng.Next(1, 10) : rng.Next(10))));
                first = false;
            }
            else
            {
                sb.Append(ch);
            }
        }
        return sb.ToString();
    }

    private static string GeoCoordinate(string original, DeterministicRng rng)
    {
        if (!double.TryParse(original.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed))
        {
            return FormatPreserving(original, rng);
        }
        // Absolute values up to 90 are treated as latitude (about 36 to 47), larger ones as
        // longitude (about 6 to 18); the input's sign is not carried over, so the result is always
        // positive.
        var isLatitude = Math.Abs(parsed) <= 90;
        var value = isLatitude ? 36 + rng.Next(0, 11000) / 1000.0 : 6 + rng.Next(0, 12000) / 1000.0;
        var decimals = 6;
        var dotIndex = original.IndexOf('.');
        if (dotIndex >= 0)
        {
            // Decimals are counted after the first dot and clamped to 1..8: "45.46427" has 5,
            // while input without a dot gets 6.
            decimals = Math.Clamp(original.Length - dotIndex - 1, 1, 8);
        }
        return value.ToString("F" + decimals.ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
    }

    private string? BirthDate(string original, DeterministicRng rng)
    {
        var trimmed = original.Trim();
        foreach (var format in DateFormats)
        {
            if (!DateTime.TryParseExact(trimmed, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
            {
                continue;
            }

            DateTime synthetic;
            // Keeping the year also keeps the parsed time of day and redraws only month and day.
            if (_settings.KeepDateYear)
            {
                var month = rng.Next(1, 13);
                var day = rng.Next(1, DateTime.DaysInMonth(parsed.Year, month) + 1);
                synthetic = new DateTime(parsed.Year, month, day, parsed.Hour, parsed.Minute, parsed.Second);
            }
            else
            {
                // A non-positive setting is raised to 1, so the shift range is at least -1..1
                // days.
                var shift = Math.Max(1, _settings.DateShiftMaxDays);
                synthetic = parsed.AddDays(rng.Next(-shift, shift + 1));
            }
            return synthetic.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
        }
        // Reached when no format matches, so the caller falls back to another replacement.
        return null;
    }

    /// <summary>Replaces each character with another character of the same class,
    /// keeping length and layout so the value still validates (barcodes, ...).</summary>
    public static string FormatPreserving(string original, DeterministicRng rng)
    {
        // Only ASCII digits and letters are replaced, each within its own class and case; other
        // characters, including non-ASCII letters, pass through, so "AB-12" becomes two upper-case
        // letters, a dash and two digits.
        var sb = new System.Text.StringBuilder(original.Length);
        foreach (var ch in original)
        {
            if (char.IsAsciiDigit(ch))
            {
                sb.Append((char)('0' + rng.Next(10)));
            }
            else if (char.IsAsciiLetterUpper(ch))
            {
                sb.Append((char)('A' + rng.Next(26)));
            }
            else if (char.IsAsciiLetterLower(ch))
            {
                sb.Append((char)('a' + rng.Next(26)));
            }
            else
            {
                sb.Append(ch); // separators are preserved
            }
        }
        return sb.ToString();
    }
}

/*
 * Produces the replacement for a detected value under a chosen action. Transform splits off
 * surrounding whitespace, looks up or computes the replacement for the remaining core, optionally
 * records it in Mapping and reattaches the whitespace. Hash tokens, report fingerprints and
 * pseudonym randomness all come from an HMAC-SHA256 keyed with the salt over category and
 * normalized value, so the same salt and value always give the same result across runs. Results
 * are cached per instance for the transformer's lifetime.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using XmlAnonymizer.Configuration;
using XmlAnonymizer.Core;

namespace XmlAnonymizer.Strategies;

/// <summary>
/// Turns a detected value into its anonymized replacement according to the
/// applicable rule, with deterministic and reversible bookkeeping.
/// </summary>
public sealed class ValueTransformer
{
    private static readonly Regex MultipleSpaces = new(@"\s+", RegexOptions.Compiled);

    private readonly AnonymizerSettings _settings;
    private readonly byte[] _key;
    private readonly PseudonymFactory _factory;
    /// <summary>
    /// Keyed by action, category and exact core text, so repeated values skip hashing and
    /// generation.
    /// </summary>
    private readonly Dictionary<string, string> _cache = new(StringComparer.Ordinal);

    /// <summary>Optional reversible mapping category:original => replacement.</summary>
    public Dictionary<string, string>? Mapping { get; set; }

    public ValueTransformer(AnonymizerSettings settings, string salt)
    {
        _settings = settings;
        _key = Encoding.UTF8.GetBytes(salt);
        _factory = new PseudonymFactory(settings);
    }

    /// <summary>
    /// With normalization on, "  A  B " and "a b" seed identically, although they still occupy
    /// separate cache entries because the cache uses the raw core.
    /// </summary>
    private string Normalize(string value) =>
        _settings.NormalizeBeforeHashing ? MultipleSpaces.Replace(value.Trim(), " ").ToLowerInvariant() : value;

    /// <summary>HMAC-SHA256 of the category and the normalized value.</summary>
    private byte[] Seed(string value, SensitiveCategory category)
    {
        var material = Encoding.UTF8.GetBytes($"{category}|{Normalize(value)}");
        return HMACSHA256.HashData(_key, material);
    }

    public string HashToken(string value, SensitiveCategory category)
    {
        var hash = Seed(value, category);
        // The length is clamped to 4..64, the full width of a SHA-256 hex string, so a setting of
        // 2 gives 4 characters and 100 gives 64.
        var length = Math.Clamp(_settings.HashLength, 4, 64);
        var hex = Convert.ToHexString(hash);
        var token = hex[..Math.Min(length, hex.Length)];
        var format = string.IsNullOrEmpty(_settings.TokenFormat) ? "ANON-{0}" : _settings.TokenFormat;
        // Custom formats may use {0} for the token and {1} for the upper-case category name; the
        // default uses only the token.
        return string.Format(format, token, category.ToString().ToUpperInvariant());
    }

    /// <summary>Short non-reversible marker of the original value for the report.</summary>
    public string Fingerprint(string value) =>
        Convert.ToHexString(Seed(value, SensitiveCategory.Unknown))[..8].ToLowerInvariant();

    public string Redaction(SensitiveCategory category)
    {
        var format = string.IsNullOrEmpty(_settings.RedactionFormat) ? "[REDACTED:{0}]" : _settings.RedactionFormat;
        return string.Format(format, category.ToString().ToUpperInvariant());
    }

    public string Transform(string value, SensitiveCategory category, AnonymizationAction action)
    {
        if (action == AnonymizationAction.Keep || string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        // Never anonymize surrounding whitespace: it may be significant (line breaks).
        var start = 0;
        while (start < value.Length && char.IsWhiteSpace(value[start]))
        {
            start++;
        }
        var end = value.Length;
        while (end > start && char.IsWhiteSpace(value[end - 1]))
        {
            end--;
        }
        var prefix = value[..start];
        var suffix = value[end..];
        var core = value[start..end];

        var cacheKey = $"{(int)action}|{(int)category}|{core}";
        if (!_cache.TryGetValue(cacheKey, out var replacement))
        {
            replacement = Apply(core, category, action);
            _cache[cacheKey] = replacement;
            if (Mapping is not null)
            {
                // Written only on a cache miss and keyed without the action, so a later different
                // action on the same category and value overwrites the entry.
                Mapping[$"{category}:{core}"] = replacement;
            }
        }
        return prefix + replacement + suffix;
    }

    private string Apply(string value, SensitiveCategory category, AnonymizationAction action) => action switch
    {
        AnonymizationAction.Redact => Redaction(category),
        AnonymizationAction.Hash => HashToken(value, category),
        AnonymizationAction.Mask => new string(_settings.MaskCharacter, Math.Clamp(value.Length, 1, 32)),
        AnonymizationAction.PartialMask => PartialMask(value),
        AnonymizationAction.Pseudonymize => PseudonymOrHash(value, category),
        _ => value
    };

    private string PseudonymOrHash(string value, SensitiveCategory category)
    {
        var rng = new DeterministicRng(Seed(value, category));
        // The generator's randomness is seeded from the same HMAC as the hash token; a null
        // pseudonym falls back to that token.
        return _factory.TryGenerate(category, value, rng) ?? HashToken(value, category);
    }

    private string PartialMask(string value)
    {
        var keepStart = Math.Max(0, _settings.PartialMaskKeepStart);
        var keepEnd = Math.Max(0, _settings.PartialMaskKeepEnd);
        // With 2 kept at each end, a 5-character value is masked entirely, while a 6-character one
        // keeps 2, masks 2 and keeps 2.
        if (value.Length <= keepStart + keepEnd + 1)
        {
            // Too short to hide anything of substance: mask it entirely.
            return new string(_settings.MaskCharacter, value.Length);
        }

        var sb = new StringBuilder(value.Length);
        sb.Append(value, 0, keepStart);
        sb.Append(_settings.MaskCharacter, value.Length - keepStart - keepEnd);
        sb.Append(value, value.Length - keepEnd, keepEnd);
        return sb.ToString();
    }
}

/*
 * Maps an element or property name to a sensitive category. The constructor normalizes the
 * excluded names and compiles each rule, custom rules first and then the built-in ones if enabled.
 * Match normalizes the name, rejects excluded ones, then checks every rule's exact names before
 * any rule's regex patterns, and caches the result, including null, per normalized key.
 */
using System.Text;
using System.Text.RegularExpressions;
using XmlAnonymizer.Configuration;

namespace XmlAnonymizer.Core;

public sealed class NameMatcher
{
    private readonly HashSet<string> _excluded;
    private readonly List<CompiledRule> _rules = new();
    private readonly Dictionary<string, SensitiveCategory?> _cache = new(StringComparer.Ordinal);

    public NameMatcher(AnonymizerSettings settings)
    {
        _excluded = settings.ExcludeNames.Select(Normalize).Where(n => n.Length > 0).ToHashSet(StringComparer.Ordinal);

        // Custom rules are added before the built-in ones, so on a tie the custom rule is found
        // first in both passes of Match.
        foreach (var rule in settings.CustomNameRules)
            Add(rule);

        if (settings.EnableBuiltInNameRules)
            foreach (var rule in BuiltInNameRules.All)
                Add(rule);
    }

    private void Add(NameRule rule)
    {
        if (!CategoryInfo.TryParse(rule.Category, out var category))
            return; // category non valida, salta la regola

        // Names are stored normalized so that Match can compare them directly with its normalized
        // key.
        var names = rule.Names.Select(Normalize).Where(n => n.Length > 0).ToHashSet(StringComparer.Ordinal);

        var patterns = new List<Regex>();
        foreach (var pattern in rule.Patterns)
            if (!string.IsNullOrWhiteSpace(pattern))
            {
                try
                {
                    patterns.Add(new Regex(pattern, RegexOptions.Compiled | RegexOptions.CultureInvariant));
                }
                catch (ArgumentException ex)
                {
                    // An invalid regex stops construction of the whole matcher instead of being
                    // skipped like an invalid category.
                    throw new InvalidOperationException($"Pattern regex non valido '{pattern}' per la categoria {rule.Category}: {ex.Message}", ex);
                }
            }

        _rules.Add(new CompiledRule(category, names, patterns));
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased invariantly: "Codice_Fiscale" and "codice-fiscale"
    /// both become "codicefiscale".
    /// </summary>
    public static string Normalize(string name)
    {
        if (string.IsNullOrEmpty(name))
            return string.Empty;

        var builder = new StringBuilder(name.Length);
        foreach (var c in name)
            if (char.IsLetterOrDigit(c))
                builder.Append(char.ToLowerInvariant(c));

        return builder.ToString();
    }

    /// <summary>True se il nome è esplicitamente escluso dalla configurazione.</summary>
    public bool IsExcluded(string localName) => _excluded.Contains(Normalize(localName));

    public SensitiveCategory? Match(string localName)
    {
        var key = Normalize(localName);
        // A name with no letters or digits, such as "_-", gets no category and is not cached.
        if (key.Length == 0)
            return null;

        if (_excluded.Contains(key))
            return null;

        // Null results are cached too, so a name that matched nothing skips both rule scans next
        // time.
        if (_cache.TryGetValue(key, out var cached))
            return cached;

        SensitiveCategory? result = null;

        // I nomi esatti hanno la precedenza sui pattern regex; le regole sono
        // già ordinate con quelle personalizzate davanti alle built-in, quindi
        // la prima che cattura vince.
        foreach (var rule in _rules)
        {
            if (!rule.Names.Contains(key))
                continue;

            result = rule.Category;
            break;
        }

        if (result is null)
        {
            // Patterns run on the normalized key, so a pattern that needs uppercase letters, '_'
            // or '-' never matches. This pass is reached only when no rule lists the exact name,
            // so a built-in exact name beats a custom pattern.
            foreach (var rule in _rules)
            {
                var matched = rule.Patterns.Any(p => p.IsMatch(key));
                if (!matched)
                    continue;

                result = rule.Category;
                break;
            }
        }

        _cache[key] = result;
        return result;
    }

    private sealed record CompiledRule(SensitiveCategory Category, HashSet<string> Names, List<Regex> Patterns);
}

using System.Text;
using System.Text.RegularExpressions;

namespace XmlAnonymizer.Core;

/// <summary>
/// Path di xpathUpdate tradotto nelle regole del motore JSON.
///
/// xpathUpdate è nato per XML: puo' puntare a un nodo intero (un gruppo con
/// tutto il suo sottoalbero) o a un nodo sensibile ovunque fra i discendenti.
/// Qui lo si interpreta sulla stessa gerarchia, senza passare da una
/// conversione JSON→XML: il passo XML <c>Rappresentanti</c> e la proprieta'
/// JSON <c>rappresentanti</c> hanno lo stesso nome.
///
/// Si scrive senza namespace e indici di array placeholder: <c>//righe[*]/valore</c>.
/// Un indice numerico (<c>righe[2]</c>) prende solo quell'elemento.
/// Il formato con namespace resta documentato per l'XML: sul JSON un prefisso
/// non ha senso e il path viene scartato con un warning.
/// </summary>
public sealed class JsonPathPattern
{
    public string Original { get; }

    public bool Supported => UnsupportedReason is null;

    /// <summary>Motivo per cui il path non e' traducibile; null se supportato.</summary>
    public string? UnsupportedReason { get; }

    private readonly List<Step> _steps;
    private readonly bool _normalizeNames;

    /// <summary>
    /// Unsupported patterns get no steps. The null list becomes an empty one so later code never
    /// has to check for null.
    /// </summary>
    private JsonPathPattern(string original, string? unsupportedReason, List<Step>? steps, bool normalizeNames)
    {
        Original = original;
        UnsupportedReason = unsupportedReason;
        _steps = steps ?? new List<Step>();
        _normalizeNames = normalizeNames;
    }

    /// <summary>
    /// Bad syntax never throws here: the result carries UnsupportedReason and Matches always
    /// returns false for it. A null path is treated as empty.
    /// </summary>
    public static JsonPathPattern Parse(string path, bool normalizeNames = true)
    {
        var original = (path ?? string.Empty).Trim();

        JsonPathPattern Unsupported(string reason) => new(original, reason, null, normalizeNames);

        if (original.Length == 0)
            return Unsupported("path vuoto");

        // Any colon anywhere rejects the whole path, not only a leading prefix.
        if (original.Contains(':'))
            return Unsupported("prefisso di namespace: il JSON non ha namespace");

        if (original.StartsWith('('))
            return Unsupported("espressione XPath fra parentesi");

        // Come per l'XML: senza un separatore iniziale si aggancia ovunque.
        var expression = original.StartsWith('/') ? original : "//" + original;

        var steps = new List<Step>();
        var i = 0;
        // StepPattern is anchored with \G, so each step must start exactly where the previous one
        // ended. Any stray character fails the whole path. Example: "//righe[*]/valore" yields a
        // descendant step "righe" that takes any index, then a child step "valore".
        while (i < expression.Length)
        {
            var match = StepPattern.Match(expression, i);
            if (!match.Success)
            {
                var rest = expression[i..];
                return Unsupported(rest.Contains('[')
                    ? "predicato XPath: sul JSON sono ammessi solo gli indici di array, es. righe[0] o righe[*]"
                    : $"sintassi non traducibile in JSON a partire da '{rest}'");
            }

            int? index = null;
            var indexWildcard = false;
            if (match.Groups["idx"].Success)
            {
                var raw = match.Groups["idx"].Value;
                if (raw == "*")
                    indexWildcard = true;
                else if (int.TryParse(raw, out var parsed))
                    index = parsed;
                else
                    return Unsupported($"indice di array non valido: '{raw}'");
            }

            // The '@' group is not stored, so "@id" and "id" match the same property.
            steps.Add(new Step(
                Descendant: match.Groups["sep"].Value == "//",
                Name: match.Groups["name"].Value,
                NameWildcard: match.Groups["name"].Value == "*",
                Index: index,
                IndexWildcard: indexWildcard));

            i = match.Index + match.Length;
        }

        if (steps.Count == 0)
            return Unsupported("nessun passo riconosciuto nel path");

        return new JsonPathPattern(original, null, steps, normalizeNames);
    }

    /// <summary>
    /// True se il percorso (radice compresa: ogni segmento porta il proprio
    /// indice di array) e' coperto dal pattern.
    /// </summary>
    public bool Matches(IReadOnlyList<JsonPathSegment> segments) =>
        Supported && Match(0, 0, segments);

    /// <summary>
    /// A match needs both the steps and the segments to be used up. A path longer than the pattern
    /// does not match, even when its prefix does.
    /// </summary>
    private bool Match(int step, int segment, IReadOnlyList<JsonPathSegment> segments)
    {
        if (step == _steps.Count)
            return segment == segments.Count;

        var rule = _steps[step];

        // Every '//' step tries each later position and backtracks. The cost grows with path depth
        // for each descendant step.
        if (rule.Descendant)
        {
            // '//' salta zero o piu' livelli intermedi.
            for (var i = segment; i < segments.Count; i++)
                if (MatchStep(rule, segments[i]) && Match(step + 1, i + 1, segments))
                    return true;
            return false;
        }

        return segment < segments.Count
            && MatchStep(rule, segments[segment])
            && Match(step + 1, segment + 1, segments);
    }

    private bool MatchStep(Step step, JsonPathSegment segment)
    {
        if (!step.NameWildcard)
        {
            // A segment with no property name can only match a '*' name step.
            if (segment.Name is null)
                return false;

            if (!NameEquals(step.Name, segment.Name))
                return false;
        }

        // "righe[*]" needs an array element, so it does not match a plain "righe" property. A step
        // without an index matches both forms.
        if (step.IndexWildcard)
            return segment.Index.HasValue;

        if (step.Index.HasValue)
            return segment.Index == step.Index;

        return true;
    }

    private bool NameEquals(string ruleName, string nodeName)
    {
        // With normalization on, "Codice_Fiscale" and "codicefiscale" compare equal.
        if (!_normalizeNames)
            return string.Equals(ruleName, nodeName, StringComparison.Ordinal);

        return string.Equals(
            NameMatcher.Normalize(ruleName),
            NameMatcher.Normalize(nodeName),
            StringComparison.Ordinal);
    }

    /// <summary>Forma testuale di un percorso, per i report e la UI.</summary>
    public static string Render(IReadOnlyList<JsonPathSegment> segments)
    {
        // The empty path is the document root.
        if (segments.Count == 0)
            return "/";

        var builder = new StringBuilder();
        foreach (var segment in segments)
        {
            builder.Append('/');
            builder.Append(segment.ToString());
        }

        return builder.ToString();
    }

    private sealed record Step(bool Descendant, string Name, bool NameWildcard, int? Index, bool IndexWildcard);

    // '//' o '/', eventuale '@' (mantenuto per l'XML, ignorato sul JSON),
    // nome o '*', eventuale indice numerico o wildcard.
    private static readonly Regex StepPattern = new(
        @"\G(?<sep>/{1,2})(?<at>@?)(?<name>\*|[A-Za-z_][A-Za-z0-9_.\-]*)(?:\[(?<idx>\d+|\*)\])?",
        RegexOptions.Compiled);
}

using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using XmlAnonymizer.Configuration;
using XmlAnonymizer.Strategies;

namespace XmlAnonymizer.Core;

/// <summary>
/// Anonymizes JSON documents (forms and process definitions) with the same
/// transformation as the XML side, so a value that appears in both keeps matching
/// after anonymization.
/// </summary>
/// <remarks>
/// <para>
/// The detection chain is the XML one, mapped onto JSON. A <see cref="Configuration.PathRule"/>
/// addresses values by path (<c>$.components[*].label</c>). Name rules work like an
/// XML element name: any key whose name matches is anonymized, wherever it sits.
/// </para>
/// <para>
/// <see cref="Configuration.AnonymizerSettings.ExcludePaths"/> removes nodes by
/// path; excluded names are never anonymized by a name rule nor scanned for content.
/// </para>
/// </remarks>
public sealed class JsonAnonymizationEngine : IAnonymizationEngine
{
    private readonly AnonymizerSettings _settings;
    private readonly List<CompiledPathRule> _pathRules = new();
    private readonly List<JsonPathPattern> _excludePaths = new();
    private readonly List<string> _unsupportedPaths = new();

    private readonly NameMatcher _names;
    private readonly ContentDetector _content;
    private readonly ValueTransformer _transformer;
    private readonly AnonymizationAction _defaultAction;

    public ValueTransformer Transformer => _transformer;

    /// <summary>Prints a warning for each rule that cannot be applied or never matches.</summary>
    public bool Verbose { get; set; }

    public JsonAnonymizationEngine(AnonymizerSettings settings, string salt)
        : this(settings, new ValueTransformer(settings, salt)) { }

    public JsonAnonymizationEngine(AnonymizerSettings settings, ValueTransformer transformer)
    {
        _settings = settings;
        _names = new NameMatcher(settings);
        _content = new ContentDetector(settings);
        _transformer = transformer;
        // If the configured default does not parse, _defaultAction stays at the enum's default
        // value.
        CategoryInfo.TryParseAction(settings.DefaultAction, out _defaultAction);

        foreach (string raw in settings.ExcludePaths)
        {
            var pattern = JsonPathPattern.Parse(raw, settings.JsonPathNormalizeNames);
            if (pattern.Supported)
                _excludePaths.Add(pattern);
            else
                _unsupportedPaths.Add(raw + " (" + pattern.UnsupportedReason + ")");
        }

        foreach (PathRule rule in settings.IncludePaths)
        {
            var pattern = JsonPathPattern.Parse(rule.Path, settings.JsonPathNormalizeNames);
            if (!pattern.Supported)
            {
                _unsupportedPaths.Add(rule.Path + " (" + pattern.UnsupportedReason + ")");
                continue;
            }
            // A category that is missing, unknown or None falls back to FreeText, so a path rule
            // always anonymizes something.
            CategoryInfo.TryParse(rule.Category, out SensitiveCategory category);
            if (category == SensitiveCategory.None) category = SensitiveCategory.FreeText;

            _pathRules.Add(new CompiledPathRule(pattern,
                new RuleMatch(category, ResolveAction(category, rule.Action), "PathRule:" + rule.Path, rule.IncludeDescendants)));
        }
    }

    public FileReport ProcessFile(string inputPath, string outputPath, bool dryRun)
    {
        // In a dry run the report has no output file, and nothing is written.
        var report = new FileReport { InputFile = inputPath, OutputFile = dryRun ? null : outputPath };

        byte[] raw = File.ReadAllBytes(inputPath);
        // The BOM is remembered so that Save writes it back exactly when the input had one.
        bool bom = raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF;
        // JSON is UTF-8 by specification (RFC 8259), the BOM is skipped.
        string text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
            .GetString(bom ? raw.AsSpan(3) : raw);

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(text, documentOptions: DocumentOptions);
        }
        catch (JsonException ex)
        {
            // The parse error is wrapped so callers see one exception type for unreadable input,
            // with the original kept as the inner exception.
            throw new InvalidOperationException("JSON non valido: " + ex.Message, ex);
        }

        // A document whose whole content is the literal null parses to a null root, which Save
        // writes back as "null".
        if (root != null)
            root = Process(root, report);

        if (!dryRun && outputPath != null)
        {
            string? dir = Path.GetDirectoryName(Path.GetFullPath(outputPath));
            // A bare file name gives no directory, so there is nothing to create.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            Save(root, text, bom, outputPath);
        }
        return report;
    }

    /// <summary>
    /// Writes the document back keeping the formatting of the original: indentation
    /// is detected (so a compact definition stays one line) and the original
    /// line endings and final newline are kept, so the diff shows only the changed
    /// values.
    /// </summary>
    private void Save(JsonNode? root, string original, bool bom, string outputPath)
    {
        var options = new JsonSerializerOptions
        {
            WriteIndented = _settings.JsonWriteIndented ?? IndentedJson.IsMatch(original),
            // Expressions contain ">" and quotes: the relaxed encoder keeps them
            // readable instead of escaping them.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        string json = root?.ToJsonString(options) ?? "null";

        // The serializer always writes "\n"; convert to the file's own line endings.
        string lineEnding = LineEndings.Detect(original);
        // The text is normalized to "\n" first, so "\r\n" never turns into "\r\r\n" in the next
        // step.
        json = json.Replace(LineEndings.CrLf, LineEndings.Lf, StringComparison.Ordinal);
        if (lineEnding == LineEndings.CrLf) json = json.Replace(LineEndings.Lf, lineEnding, StringComparison.Ordinal);
        // Preserve an absent trailing newline instead of silently adding one.
        if (original.EndsWith('\n')) json += lineEnding;

        File.WriteAllText(outputPath, json, new UTF8Encoding(bom));
    }

    // ------------------------------------------------------------------ walk ----

    /// <returns>The root, or the value that replaced it when the root itself is an anonymized value.</returns>
    public JsonNode Process(JsonNode root, FileReport report)
    {
        if (Verbose)
            foreach (string p in _unsupportedPaths)
                Console.Error.WriteLine("  [avviso] regola ignorata sul JSON: " + p);
        // Counters are reset on each call, so the warning below reports rules that never matched
        // in this document only.
        foreach (CompiledPathRule rule in _pathRules)
            rule.Hits = 0;

        var removals = new List<Slot>();
        // The root sits in a holder array, so a replaced root value has a slot to land in.
        var holder = new JsonArray(root);
        Visit(root, new List<JsonPathSegment>(), inherited: null, Slot.Of(holder, 0), report, removals);
        // Removals wait until the walk is over, so no object or array changes shape while it is
        // still being enumerated and the recorded indices stay valid.
        ApplyRemovals(removals);

        if (Verbose)
            foreach (CompiledPathRule rule in _pathRules.Where(r => r.Hits == 0))
                Console.Error.WriteLine("  [avviso] la regola '" + rule.Pattern.Original + "' non ha prodotto corrispondenze.");
        root = holder[0]!;
        holder.Clear();
        return root;
    }

    /// <param name="inherited">Rule handed down from an <c>includeDescendants</c> path rule.</param>
    private void Visit(JsonNode? node, List<JsonPathSegment> path, RuleMatch? inherited,
                       Slot slot, FileReport report, List<Slot> removals)
    {
        if (node == null) return;
        // An excluded subtree is skipped whole: nothing below it is visited, transformed or
        // reported.
        if (IsExcluded(path)) return;

        // The name is null at the root and for items of an array that sits directly inside another
        // array.
        string? name = path.Count > 0 ? path[path.Count - 1].Name : null;
        // Singular forms of the key are tried only when the node is an array.
        RuleMatch? rule = Resolve(path, name, inherited, tryPlural: node is JsonArray);

        // The path length check keeps the root, which is never removed.
        if (rule?.Action == AnonymizationAction.RemoveNode && path.Count > 0)
        {
            // Not even the root can be removed: the output must still be a document.
            removals.Add(slot);
            report.Add(NewEntry(path, TargetOf(node), rule, original: Summarize(node), null));
            return;
        }

        switch (node)
        {
            case JsonObject obj:
                // The match is handed down as the current one, values below inherit it.
                RuleMatch? passed = rule is { Propagates: true } ? rule : null;
                // The keys are copied first because a leaf below may replace obj[key] through its
                // slot, and changing a JsonObject while enumerating it would throw.
                foreach (string key in obj.Select(p => p.Key).ToList())
                {
                    path.Add(new JsonPathSegment(key));
                    Visit(obj[key], path, passed, Slot.Of(obj, key), report, removals);
                    path.RemoveAt(path.Count - 1);
                }
                break;

            case JsonArray arr:
                // An array reached through a key takes its index on that key's segment
                // (components[3]) instead of adding a new one; an array inside an array has no
                // free key, so it adds an index-only segment. Either way the segment is restored
                // after each item.
                bool indexed = path.Count > 0 && path[path.Count - 1].Index == null;
                JsonPathSegment segment = path.Count > 0 ? path[path.Count - 1] : default;
                for (int i = 0; i < arr.Count; i++)
                {
                    if (indexed)
                        path[path.Count - 1] = segment with { Index = i };
                    else
                        path.Add(new JsonPathSegment(null, i));
                    JsonNode? item = arr[i];
                    // A scalar item always gets the array's rule, so a rule on a list of strings
                    // anonymizes each string. A nested object or array gets it only when the rule
                    // propagates.
                    RuleMatch? pass = item is JsonObject or JsonArray ? rule is { Propagates: true } ? rule : null : rule;
                    Visit(item, path, pass, Slot.Of(arr, i), report, removals);
                    if (indexed) path[path.Count - 1] = segment;
                    else path.RemoveAt(path.Count - 1);
                }
                break;

            case JsonValue value:
                TransformLeaf(value, path, rule, slot, report);
                break;
        }
    }

    private void TransformLeaf(JsonValue value, List<JsonPathSegment> path, RuleMatch? rule,
                               Slot slot, FileReport report)
    {
        var kind = value.GetValueKind();
        string? name = path.Count > 0 ? path[path.Count - 1].Name : null;

        if (kind == JsonValueKind.String)
        {
            string text = value.GetValue<string>();
            // Empty and whitespace-only strings are left as they are and produce no report entry.
            if (string.IsNullOrWhiteSpace(text)) return;

            if (rule != null)
            {
                if (rule.Action == AnonymizationAction.Keep) return;
                string replacement = _transformer.Transform(text, rule.Category, rule.Action);
                // A replacement equal to the original is neither written nor reported.
                if (!string.Equals(replacement, text, StringComparison.Ordinal))
                {
                    report.Add(NewEntry(path, "String", rule, original: text, replacement));
                    slot.Set(JsonValue.Create(replacement));
                }
                return;
            }

            // Values under excluded names are not scanned for content.
            if (name != null && _names.IsExcluded(name)) return;

            if (_settings.EnableContentDetection && _content.HasAny)
            {
                string replaced = ApplyContentDetection(text, path, "String", report);
                if (!string.Equals(replaced, text, StringComparison.Ordinal))
                    slot.Set(JsonValue.Create(replaced));
            }
        }
        else if (kind == JsonValueKind.Number && _settings.ProcessJsonNumbers && rule != null)
        {
            // A matching rule anonymizes the numeric value itself.
            if (rule.Action == AnonymizationAction.Keep) return;
            // The number's JSON text is what gets transformed and fingerprinted.
            string original = value.ToJsonString();
            string replacement = _transformer.Transform(original, rule.Category, rule.Action);
            if (string.Equals(replacement, original, StringComparison.Ordinal)) return;

            JsonNode? asNumber = AsJsonNumber(replacement);
            string target = asNumber != null ? "Number" : "Number->String";
            if (asNumber == null && Verbose)
                Console.Error.WriteLine($"  [avviso] {JsonPathPattern.Render(path)}: il valore era un numero JSON e il sostituto " +
                                        $"('{replacement}') non lo e', quindi viene scritto come stringa.");
            report.Add(NewEntry(path, target, rule, original, replacement));
            // A replacement that is no longer a valid number is stored as a JSON string, and the
            // report marks it "Number->String".
            slot.Set(asNumber ?? JsonValue.Create(replacement));
        }
    }

    /// <summary>Applies the XML content detector to a JSON string leaf.</summary>
    private string ApplyContentDetection(string text, List<JsonPathSegment> path, string target, FileReport report)
    {
        IReadOnlyList<ContentDetection> found = _content.Detect(text);
        if (found.Count == 0) return text;

        var sb = new StringBuilder(text.Length + 16);
        int cursor = 0;
        foreach (ContentDetection d in found)
        {
            AnonymizationAction action = ResolveAction(d.Category, null);
            if (action == AnonymizationAction.Keep) continue;

            // Detections must come sorted by index and must not overlap; otherwise d.Index -
            // cursor is negative and Append throws.
            sb.Append(text, cursor, d.Index - cursor);
            // A matched fragment is never removed, there is no node to remove here.
            if (action == AnonymizationAction.RemoveNode) action = AnonymizationAction.Redact;
            string replacement = _transformer.Transform(d.Value, d.Category, action);
            sb.Append(replacement);
            cursor = d.Index + d.Length;

            report.Add(new ChangeEntry
            {
                Path = JsonPathPattern.Render(path),
                Target = target,
                Category = d.Category.ToString(),
                Action = action.ToString(),
                Source = "ContentDetector",
                OriginalFingerprint = _transformer.Fingerprint(d.Value),
                NewValue = replacement
            });
        }
        // The cursor is still 0 only when every detection was kept, so the original string is
        // returned without rebuilding it.
        if (cursor == 0) return text;
        sb.Append(text, cursor, text.Length - cursor);
        return sb.ToString();
    }

    private static void ApplyRemovals(List<Slot> removals)
    {
        // Object removals go first; removing a property does not affect the keys still to be
        // removed.
        foreach (Slot slot in removals.Where(s => s.Object is not null && s.Property is not null))
            slot.Object!.Remove(slot.Property!);

        // An array shifts when one of its items goes: remove from the end first.
        foreach (var group in removals.Where(s => s.Array is not null).GroupBy(s => s.Array!))
        {
            // Distinct drops duplicate indices and descending order keeps the lower ones in place;
            // an index outside the current length is skipped.
            foreach (int index in group.Select(s => s.Index).Distinct().OrderByDescending(i => i))
                if (index >= 0 && index < group.Key.Count) group.Key.RemoveAt(index);
        }
    }

    // ---------------------------------------------------------- rule resolution ----

    /// <summary>
    /// Finds the rule that applies to a node: an explicit path rule (the last matching
    /// one) first, then the rule inherited from a parent, then the name rule of the key.
    /// </summary>
    private RuleMatch? Resolve(IReadOnlyList<JsonPathSegment> path, string? name, RuleMatch? inherited, bool tryPlural)
    {
        RuleMatch? matched = null;
        foreach (CompiledPathRule rule in _pathRules)
        {
            // Every matching rule counts a hit, but the last one in configuration order decides
            // the match.
            if (!rule.Pattern.Matches(path)) continue;
            rule.Hits++;
            matched = rule.Match;
        }
        if (matched != null) return matched;
        if (inherited != null) return inherited;

        // Excluded names are checked only after path rules and inherited rules, so those two still
        // apply to an excluded name.
        if (name is null || _names.IsExcluded(name)) return null;

        // An array's name is usually a plural: its singular forms are tried as well,
        // but only where the node is itself an array.
        var match = MatchName(name, tryPlural);
        if (match is null) return null;

        (SensitiveCategory category, string matchedName) = match.Value;
        // A match made through a singular records both names, for example
        // "NameRule:indirizzi->indirizzo".
        string source = matchedName == name ? "NameRule:" + name : "NameRule:" + name + "->" + matchedName;
        return new RuleMatch(category, ResolveAction(category, null), source, _settings.NameRulesIncludeDescendants);
    }

    private (SensitiveCategory Category, string Name)? MatchName(string name, bool tryPlural)
    {
        SensitiveCategory? category = _names.Match(name);
        if (category != null) return (category.Value, name);
        if (!tryPlural || !_settings.JsonSingularizeArrayNames) return null;

        foreach (string singular in SingularCandidates(name))
        {
            if (_names.IsExcluded(singular)) continue;
            SensitiveCategory? match = _names.Match(singular);
            if (match != null) return (match.Value, singular);
        }
        return null;
    }

    /// <summary>Naive singular candidates for Italian (-i, -e) and English (-s) plurals.</summary>
    private static IEnumerable<string> SingularCandidates(string name)
    {
        string key = NameMatcher.Normalize(name);
        if (key.Length < 4) yield break;

        // The stem comes from the normalized key, so a candidate is in normalized form. For
        // example "nomi" yields "nomo", "nome" and "noma", while "ids" is shorter than 4 and
        // yields nothing.
        string stem = key[..^1];
        switch (key[^1])
        {
            case 'i':
                yield return stem + "o";
                yield return stem + "e";
                yield return stem + "a";
                break;
            case 'e':
                yield return stem + "a";
                break;
            case 's':
                yield return stem;
                break;
        }
    }

    private bool IsExcluded(IReadOnlyList<JsonPathSegment> path)
        => path.Count > 0 && _excludePaths.Any(p => p.Matches(path));

    /// <summary>
    /// Precedence is the explicit action, then the per-category mapping, then the category's
    /// built-in default, then the configured default action.
    /// </summary>
    private AnonymizationAction ResolveAction(SensitiveCategory category, string? explicitAction)
    {
        if (CategoryInfo.TryParseAction(explicitAction, out AnonymizationAction a)) return a;
        if (_settings.ActionByCategory.TryGetValue(category.ToString(), out string? mapped)
            && CategoryInfo.TryParseAction(mapped, out a)) return a;
        return CategoryInfo.BuiltInDefaultAction(category) ?? _defaultAction;
    }

    private ChangeEntry NewEntry(IReadOnlyList<JsonPathSegment> path, string target, RuleMatch match,
                                 string original, string? newValue)
    {
        return new ChangeEntry
        {
            Path = JsonPathPattern.Render(path),
            Target = target,
            Category = match.Category.ToString(),
            Action = match.Action.ToString(),
            Source = match.Source,
            OriginalFingerprint = _transformer.Fingerprint(original),
            NewValue = newValue
        };
    }

    private static string TargetOf(JsonNode node) => node switch
    {
        JsonObject => "Object",
        JsonArray => "Array",
        _ => "Value"
    };

    private static string Summarize(JsonNode node)
    {
        string json = node.ToJsonString();
        // The summary only feeds the fingerprint; text beyond 4096 characters is left out of it.
        return json.Length > 4096 ? json.Substring(0, 4096) : json;
    }

    /// <summary>
    /// The replacement is stored as text for number rules: it is written back as a
    /// JSON number when it still is one, and as a string otherwise (<c>order_42</c>).
    /// </summary>
    private static JsonNode? AsJsonNumber(string value)
    {
        string trimmed = value.Trim();
        if (trimmed.Length == 0) return null;
        string body = trimmed[0] == '-' ? trimmed[1..] : trimmed;
        // Leading zeros are not valid JSON numbers ("007").
        if (body.Length > 1 && body[0] == '0' && body[1] != '.') return null;
        try
        {
            JsonNode? node = JsonNode.Parse(trimmed);
            return node != null && node.GetValueKind() == JsonValueKind.Number ? node : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // --------------------------------------------------------- internal types ----

    private static readonly Regex IndentedJson = new(@"\n[ \t]", RegexOptions.Compiled);

    /// <summary>
    /// Comments are skipped and trailing commas are allowed; malformed input is
    /// still reported as JSON.
    /// </summary>
    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        MaxDepth = 256
    };

    /// <summary>A matched category/action pair and where it came from.</summary>
    private sealed record RuleMatch(
        SensitiveCategory Category,
        AnonymizationAction Action,
        string Source,
        bool Propagates);

    /// <summary>A compiled path rule with its match counter (for <c>--verbose</c>).</summary>
    private sealed record CompiledPathRule(JsonPathPattern Pattern, RuleMatch Match)
    {
        public int Hits { get; set; }
    }

    /// <summary>
    /// The place a node lives in: an object property or an array slot (the root's is a holder array).
    /// </summary>
    private readonly record struct Slot(JsonObject? Object, string? Property, JsonArray? Array, int Index)
    {
        /// <summary>
        /// The index is not used for an object slot.
        /// </summary>
        public static Slot Of(JsonObject obj, string property) => new(obj, property, null, 0);
        public static Slot Of(JsonArray array, int index) => new(null, null, array, index);

        /// <summary>Replaces the node, typed as nodes are: the parent adopts the new one.</summary>
        public void Set(JsonNode? value)
        {
            if (Object is not null && Property is not null) Object[Property] = value;
            else if (Array is not null) Array[Index] = value;
        }
    }
}

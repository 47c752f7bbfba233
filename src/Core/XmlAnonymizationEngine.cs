/*
 * Anonymizes an XML document in place and records every change in a FileReport. ProcessFile reads
 * the raw bytes, detects their line endings, parses without DTD or external resolution, runs
 * Process and, unless it is a dry run, saves the result with the declared encoding and the
 * original newlines. Process first turns the exclude and include paths into node sets. It then
 * walks the element tree recursively, giving each element and attribute an explicit path rule, a
 * rule inherited from an ancestor, a name rule or content detection, and afterwards scans or
 * strips comments. Removals are collected during the walk and applied only at the end, and report
 * entries keep a fingerprint of the original value, never the value itself.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using XmlAnonymizer.Configuration;
using XmlAnonymizer.Strategies;

namespace XmlAnonymizer.Core
{
    /// <summary>
    /// Motore che anonimizza XML senza prevedere uno schema.
    ///
    /// Applica tre livelli di regole, in ordine di precedenza:
    ///
    ///   1. regole per percorso (XPath / simple path) — eccezioni puntuali che vincono su tutto;
    ///   2. regole per nome di nodo/attributo — coprono qualsiasi schema, anche sconosciuto;
    ///   3. rilevamento del contenuto — intercetta i tipi di dato sensibili anche dentro un testo
    ///      libero, senza che niente sia stato annotato a monte.
    ///
    /// Quando il nodo è classificato, l'azione deriva dalla sua categoria (pseudonimizza un
    /// codice fiscale, maschera un IBAN, generalizza una data) salvo override esplicito.
    /// </summary>
    public sealed class XmlAnonymizationEngine : IAnonymizationEngine
    {
        /// <summary>
        /// Shared, read-only configuration; every rule lookup, flag check and path translation
        /// below reads from it.
        /// </summary>
        private readonly AnonymizerSettings _settings;
        /// <summary>
        /// Answers both whether a local name is schema-excluded and which category a local name
        /// maps to.
        /// </summary>
        private readonly NameMatcher _names;
        private readonly ContentDetector _content;
        private readonly ValueTransformer _transformer;
        private readonly XmlNamespaceManager _namespaces;
        private readonly AnonymizationAction _defaultAction;

        /// <summary>
        /// Exposes the same transformer instance that rewrites every value in this engine, so
        /// callers see identical pseudonyms and fingerprints.
        /// </summary>
        public ValueTransformer Transformer => _transformer;

        /// <summary>Stampa a standard error i percorsi non riconosciuti.</summary>
        public bool Verbose { get; set; }

        /// <summary>
        /// Convenience overload that builds a ValueTransformer from the same settings and the given
        /// salt.
        /// </summary>
        public XmlAnonymizationEngine(AnonymizerSettings settings, string salt)
            : this(settings, new ValueTransformer(settings, salt))
        {
        }

        public XmlAnonymizationEngine(AnonymizerSettings settings, ValueTransformer transformer)
        {
            _settings = settings;
            _names = new NameMatcher(settings);
            _content = new ContentDetector(settings);
            _transformer = transformer;

            // Prefixes registered here are the only ones a qualified XPath in IncludePaths or
            // ExcludePaths can resolve; an unknown prefix makes Evaluate throw.
            _namespaces = new XmlNamespaceManager(new NameTable());
            foreach (var kv in settings.Namespaces)
            {
                _namespaces.AddNamespace(kv.Key, kv.Value);
            }

            // The parsed DefaultAction becomes the last fallback in ResolveAction, used when a
            // category has no built-in default.
            CategoryInfo.TryParseAction(settings.DefaultAction, out _defaultAction);
        }

        // ------------------------------------------------------------------ veste del documento

        /// <summary>
        /// Legge, anonimizza e (se non dryRun) riscrive un file.
        ///
        /// I byte vengono letti prima della parsificazione solo per rilevare le fine riga:
        /// XDocument le normalizza e, riscrivendo il file, cambierebbero tutte.
        /// </summary>
        public FileReport ProcessFile(string inputPath, string outputPath, bool dryRun)
        {
            // A dry run leaves OutputFile null in the report, and nothing is written to disk.
            var report = new FileReport { InputFile = inputPath, OutputFile = dryRun ? null : outputPath };

            // Whitespace and comments must stay in the tree: whitespace so PreserveWhitespace can
            // round-trip the layout, comments so they can be scanned or removed later.
            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null, // mai risolvere entità esterne: niente rete, niente XXE
                IgnoreWhitespace = false,
                IgnoreComments = false,
                CloseInput = true,
            };

            // The bytes are read once and serve two purposes: detecting the newline style and
            // feeding the parser through a read-only MemoryStream.
            var bytes = File.ReadAllBytes(inputPath);
            var newLine = LineEndings.Detect(bytes);

            XDocument doc;
            using (var stream = new MemoryStream(bytes, writable: false))
            using (var reader = XmlReader.Create(stream, readerSettings))
            {
                // With PreserveWhitespace the indentation text nodes survive loading, and Save
                // then turns off its own indentation.
                doc = XDocument.Load(reader, _settings.PreserveWhitespace
                    ? LoadOptions.PreserveWhitespace
                    : LoadOptions.None);
            }

            Process(doc, report);

            if (!dryRun && outputPath != null)
            {
                // Resolving to a full path first ensures a bare file name yields the current
                // directory instead of an empty string.
                var directory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // newLine carries the style detected from the input, so the output keeps its
                // original CRLF or LF endings.
                Save(doc, outputPath, newLine);
            }

            return report;
        }

        private void Save(XDocument doc, string outputPath, string newLine)
        {
            // May rewrite doc.Declaration to utf-8 as a side effect, which is why it runs before
            // the writer reads OmitXmlDeclaration.
            var encoding = ResolveEncoding(doc, outputPath);

            // Indent and PreserveWhitespace are mutually exclusive: when whitespace was kept the
            // existing text nodes already carry the layout, so re-indenting would double it.
            var writerSettings = new XmlWriterSettings
            {
                Encoding = encoding,
                Indent = !_settings.PreserveWhitespace,
                IndentChars = "  ",
                OmitXmlDeclaration = doc.Declaration == null,
                NewLineHandling = NewLineHandling.Replace,
                NewLineChars = newLine,
            };

            // FileMode.Create truncates an existing file, so outputPath may equal inputPath once
            // the bytes are already in memory.
            using var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
            using var writer = XmlWriter.Create(output, writerSettings);
            doc.Save(writer);
        }

        /// <summary>
        /// Rispetta la codifica dichiarata nel documento; se il runtime non la conosce ripiega su
        /// UTF-8 aggiornando la dichiarazione (scrivere una codifica diversa da quella dichiarata
        /// produrrebbe un file illeggibile).
        /// </summary>
        private static Encoding ResolveEncoding(XDocument doc, string outputPath)
        {
            // A missing declaration or missing encoding attribute falls through to BOM-less UTF-8.
            var declared = doc.Declaration?.Encoding;
            if (string.IsNullOrWhiteSpace(declared))
            {
                return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            }

            try
            {
                var encoding = Encoding.GetEncoding(declared);
                // Any spelling that resolves to UTF-8 (for example "UTF8" or "utf-8") is replaced
                // by a BOM-less instance so no byte-order mark is prepended.
                return encoding.WebName.Equals("utf-8", StringComparison.OrdinalIgnoreCase)
                    ? new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
                    : encoding;
            }
            catch (ArgumentException)
            {
                Console.Error.WriteLine($"  [avviso] encoding '{declared}' non disponibile su questo runtime: {Path.GetFileName(outputPath)} viene scritto in UTF-8.");
                if (doc.Declaration != null)
                {
                    // The declaration is changed to match the bytes actually written; otherwise a
                    // reader would decode UTF-8 with the old charset.
                    doc.Declaration.Encoding = "utf-8";
                }
                return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            }
        }

        // ------------------------------------------------------------------ core

        public void Process(XDocument doc, FileReport report)
        {
            // 1. Nodi esplicitamente classificati dalle regole per percorso.
            //    L'insieme esclusioni viene calcolato sugli stessi nodi a cui le regole si applicano.
            var explicitRules = new Dictionary<XObject, RuleMatch>();
            // Exclusions are collected before the include rules and are checked during the walk,
            // so an excluded node wins even over an explicit path rule on the same node.
            var excluded = new HashSet<XObject>();

            foreach (var p in _settings.ExcludePaths)
            {
                foreach (var node in Evaluate(doc, p))
                    excluded.Add(node);
            }

            foreach (var rule in _settings.IncludePaths)
            {
                // The boolean result is ignored; an unrecognised or missing category leaves the
                // enum default, which the next check turns into FreeText.
                CategoryInfo.TryParse(rule.Category, out var category);
                if (category == default)
                {
                    category = SensitiveCategory.FreeText;
                }
                var action = ResolveAction(category, rule.Action);
                // One RuleMatch is shared by every node the path selects, and its Source string
                // ends up in each report entry.
                var match = new RuleMatch(category, action, "XPathRule:" + rule.Path, rule.IncludeDescendants);

                var matches = 0;
                foreach (var node in Evaluate(doc, rule.Path))
                {
                    // Indexing instead of Add means a later rule selecting the same node
                    // overwrites an earlier one: the last matching IncludePaths entry wins.
                    explicitRules[node] = match;
                    matches++;
                }

                // Enumerating Evaluate here is also where an invalid XPath throws, because
                // Evaluate is an iterator and runs only when iterated.
                if (matches == 0 && Verbose)
                {
                    Console.Error.WriteLine($"  [avviso] la regola '{rule.Path}' non ha prodotto corrispondenze.");
                }
            }

            // 2. Attraversamento per nome + rilevamento del contenuto.
            var toRemove = new List<XObject>();

            if (doc.Root == null)
            {
                return;
            }

            // The root starts with no inherited rule; rules propagate downward only through Walk's
            // recursion.
            Walk(doc.Root, null, explicitRules, excluded, report, toRemove);

            // 3. Commenti (possono contenere nomi e valori).
            if (_settings.ScanComments || !_settings.PreserveComments)
            {
                // ToList snapshots the comments so none is skipped while their values are being
                // replaced.
                foreach (var comment in doc.DescendantNodes().OfType<XComment>().ToList())
                {
                    // Removal takes priority: with PreserveComments false, each comment is dropped
                    // without scanning, whatever ScanComments says.
                    if (!_settings.PreserveComments)
                    {
                        toRemove.Add(comment);
                    }
                    else if (_settings.ScanComments && _settings.EnableContentDetection && _content.HasAny)
                    {
                        // The comment itself is passed as owner, so its report path is that of its
                        // parent element, or "/" at document level.
                        var anonymized = ApplyContentDetection(comment.Value, comment, "Comment", report);
                        if (!string.Equals(anonymized, comment.Value, StringComparison.Ordinal))
                        {
                            comment.Value = anonymized;
                        }
                    }
                }
            }

            // Removal is deferred until the walk ends so the positional indices computed by
            // XPathOf for later report entries still match the input document.
            foreach (var o in toRemove)
            {
                switch (o)
                {
                    case XAttribute a: a.Remove(); break;
                    // Elements and comments are both XNode; attributes need a separate case
                    // because XAttribute is not an XNode.
                    case XNode n: n.Remove(); break;
                }
            }
        }

        private void Walk(
            XElement element,
            RuleMatch? inherited,
            IReadOnlyDictionary<XObject, RuleMatch> explicitRules,
            IReadOnlySet<XObject> excluded,
            FileReport report,
            List<XObject> toRemove)
        {
            // An excluded element ends the recursion: its attributes, text and entire subtree are
            // left as they are, explicit rules below it included.
            if (excluded.Contains(element))
            {
                return;
            }

            // Name exclusion only blocks the name rule and content detection on this element's
            // text; explicit and inherited rules still apply.
            var nameExcluded = _names.IsExcluded(element.Name.LocalName);

            // --- risoluzione della regola per l'elemento corrente
            RuleMatch? current = null;

            // Precedence: explicit path rule, then a rule inherited from a propagating ancestor,
            // then a name rule.
            if (explicitRules.TryGetValue(element, out var xpathRule))
            {
                current = xpathRule;
            }
            else if (inherited != null)
            {
                current = inherited; // eredità dal contenitore con regola esplicita
            }
            else if (!nameExcluded && _names.Match(element.Name.LocalName) is { } category)
            {
                var action = ResolveAction(category, null);
                // Name rules propagate only when NameRulesIncludeDescendants is set, so by default
                // a matched element covers its own text and not its children.
                current = new RuleMatch(category, action, "NameRule:" + element.Name.LocalName, _settings.NameRulesIncludeDescendants);
            }

            // --- azione distruttiva sul nodo intero
            if (current is { Action: AnonymizationAction.RemoveNode })
            {
                // The element is queued rather than removed so the walk and later report paths
                // still see it in place.
                toRemove.Add(element);
                report.Add(new ChangeEntry
                {
                    Path = XPathOf(element),
                    Target = "Element",
                    Category = current.Category.ToString(),
                    Action = current.Action.ToString(),
                    Source = current.Source,
                    OriginalFingerprint = Fingerprint(element.Value),
                    NewValue = null,
                });
                // Children are not visited, so none of their values is transformed or reported
                // separately.
                return; // il contenuto sparisce col nodo
            }

            // --- attributi
            if (_settings.ProcessAttributes)
            {
                // ToList copies the attributes because assigning values and queuing removals
                // during enumeration must not affect the iteration.
                foreach (var attribute in element.Attributes().ToList())
                {
                    // Namespace declarations are never treated as data, and an attribute excluded
                    // by path is skipped even when a rule covers its element.
                    if (attribute.IsNamespaceDeclaration || excluded.Contains(attribute))
                    {
                        continue;
                    }

                    RuleMatch? attributeRule = null;

                    // Attribute precedence: explicit path rule, schema-excluded name, name rule,
                    // propagating element rule, and finally content detection.
                    if (explicitRules.TryGetValue(attribute, out var pathRule))
                    {
                        attributeRule = pathRule;
                    }
                    else if (_names.IsExcluded(attribute.Name.LocalName))
                    {
                        // un controllo di schema non viene pseudonimizzato neanche se si chiama "id"
                        continue;
                    }
                    else if (_names.Match(attribute.Name.LocalName) is { } byName)
                    {
                        // A name rule on an attribute never propagates, because attributes have no
                        // descendants.
                        attributeRule = new RuleMatch(byName, ResolveAction(byName, null), "NameRule:@" + attribute.Name.LocalName, false);
                    }
                    else if (current is { Propagates: true })
                    {
                        attributeRule = current;
                    }

                    // With no rule, only the detected substrings are replaced and
                    // ApplyContentDetection writes their report entries itself.
                    if (attributeRule == null)
                    {
                        if (_settings.EnableContentDetection && _content.HasAny)
                        {
                            var detected = ApplyContentDetection(attribute.Value, attribute, "Attribute", report);
                            if (!string.Equals(detected, attribute.Value, StringComparison.Ordinal))
                            {
                                attribute.Value = detected;
                            }
                        }
                        continue;
                    }

                    if (attributeRule.Action == AnonymizationAction.RemoveNode)
                    {
                        toRemove.Add(attribute);
                        report.Add(NewEntry(attribute, "Attribute", attributeRule, attribute.Value, null));
                        continue;
                    }

                    // The entry is written only when the value actually changes; a Keep action or
                    // a transform returning the same string leaves no trace in the report.
                    var anonymized = _transformer.Transform(attribute.Value, attributeRule.Category, attributeRule.Action);
                    if (!string.Equals(anonymized, attribute.Value, StringComparison.Ordinal))
                    {
                        report.Add(NewEntry(attribute, "Attribute", attributeRule, attribute.Value, anonymized));
                        attribute.Value = anonymized;
                    }
                }
            }

            // --- testo dell'elemento
            if (_settings.ProcessElementText)
            {
                // Se il nodo è escluso dallo schema non riscrivo il testo: è quasi sempre un codice,
                // a meno che non ci sia una regola per percorso più specifica (vince come sempre).
                if (current != null || !nameExcluded)
                {
                    // Only direct text children are handled here, and XCData counts as XText; text
                    // inside child elements is handled by the recursive call for that child.
                    foreach (var text in element.Nodes().OfType<XText>().ToList())
                    {
                        // Whitespace-only nodes are the preserved indentation and must not be
                        // pseudonymized.
                        if (string.IsNullOrWhiteSpace(text.Value))
                        {
                            continue;
                        }

                        if (current != null)
                        {
                            // With a rule, the whole text node is transformed as one value, unlike
                            // content detection, which replaces only the matched spans.
                            var anonymized = _transformer.Transform(text.Value, current.Category, current.Action);
                            if (!string.Equals(anonymized, text.Value, StringComparison.Ordinal))
                            {
                                // The Target distinguishes CDATA sections from ordinary text in
                                // the report.
                                report.Add(NewEntry(element, text is XCData ? "CData" : "Element", current, text.Value, anonymized));
                                text.Value = anonymized;
                            }
                        }
                        else if (_settings.EnableContentDetection && _content.HasAny)
                        {
                            // Solo se l'elemento non è di schema: altrimenti cancellerei codici di controllo.
                            var detected = ApplyContentDetection(text.Value, element, "Element", report);
                            // When no span is replaced the node is not touched, so its
                            // representation stays identical.
                            if (!string.Equals(detected, text.Value, StringComparison.Ordinal))
                            {
                                text.Value = detected;
                            }
                        }
                    }
                }
            }

            // --- figli
            var propagated = current is { Propagates: true } ? current : null;
            foreach (var child in element.Elements().ToList())
            {
                // Children are copied with ToList first, and each child is checked against
                // excluded on entry to Walk.
                Walk(child, propagated, explicitRules, excluded, report, toRemove);
            }
        }

        // ------------------------------------------------------------------ rilevamento contenuto

        private string ApplyContentDetection(string text, XObject owner, string target, FileReport report)
        {
            // The loop below expects the hits sorted by Index and not overlapping; an earlier
            // cursor past a later Index would make the Append count negative.
            var hits = _content.Detect(text);
            if (hits.Count == 0)
            {
                return text;
            }

            // The capacity of 16 extra characters only spares a reallocation when replacements are
            // a little longer than the originals.
            var output = new StringBuilder(text.Length + 16);
            var cursor = 0;

            foreach (var hit in hits)
            {
                var action = ResolveAction(hit.Category, null);
                // A Keep hit is skipped without moving the cursor, so its text is copied unchanged
                // with the next gap or the final tail.
                if (action == AnonymizationAction.Keep)
                {
                    continue;
                }

                // Copies the untouched gap between the previous replacement and this hit: for text
                // "CF ABC" with a hit at 3, cursor 0 copies "CF ".
                output.Append(text, cursor, hit.Index - cursor);

                // Un dato trovato dentro testo libero non va mai rimosso: al suo posto va la redazione.
                if (action == AnonymizationAction.RemoveNode)
                {
                    action = AnonymizationAction.Redact;
                }

                var replacement = _transformer.Transform(hit.Value, hit.Category, action);
                output.Append(replacement);
                // Moves past the replaced span: a hit at index 3 with length 16 puts the cursor at
                // 19.
                cursor = hit.Index + hit.Length;

                report.Add(new ChangeEntry
                {
                    Path = XPathOf(owner),
                    Target = target,
                    Category = hit.Category.ToString(),
                    Action = action.ToString(),
                    Source = "ContentDetector",
                    OriginalFingerprint = Fingerprint(hit.Value),
                    NewValue = replacement,
                });
            }

            // A zero cursor means every hit was Keep, so the original string is returned as is.
            if (cursor == 0)
            {
                return text;
            }

            // Appends the tail after the last replaced hit, which holds any trailing text and any
            // Keep hits after it.
            output.Append(text, cursor, text.Length - cursor);
            return output.ToString();
        }

        /// <summary>
        /// Common builder for rule-driven entries; content detection builds its own because its
        /// Source and action come from the hit.
        /// </summary>
        private ChangeEntry NewEntry(XObject owner, string target, RuleMatch rule, string original, string? newValue)
        {
            return new ChangeEntry
            {
                Path = XPathOf(owner),
                Target = target,
                Category = rule.Category.ToString(),
                Action = rule.Action.ToString(),
                Source = rule.Source,
                OriginalFingerprint = Fingerprint(original),
                NewValue = newValue,
            };
        }

        /// <summary>Precedenza: azione esplicita > override per categoria > default della categoria.</summary>
        private AnonymizationAction ResolveAction(SensitiveCategory category, string? explicitAction)
        {
            // An explicit action, such as a PathRule Action, wins only if it parses; an
            // unparseable value falls through as if it were absent.
            if (CategoryInfo.TryParseAction(explicitAction, out var action))
            {
                return action;
            }

            // The lookup uses the category's enum name; for example ActionByCategory {"Iban":
            // "Redact"} turns an IBAN into a redaction unless a rule names another action.
            if (_settings.ActionByCategory.TryGetValue(category.ToString(), out var overridden) &&
                CategoryInfo.TryParseAction(overridden, out action))
            {
                return action;
            }

            // The category's built-in default comes before the global DefaultAction, which is used
            // only when the category has none.
            return CategoryInfo.BuiltInDefaultAction(category) ?? _defaultAction;
        }

        /// <summary>
        /// Delegating to the transformer keeps report fingerprints consistent with its salt across
        /// files.
        /// </summary>
        private string Fingerprint(string value)
        {
            // Niente reversibilità dal report: non si conserva mai il valore intero.
            return _transformer.Fingerprint(value);
        }

        // ------------------------------------------------------------------ XPath

        private IEnumerable<XObject> Evaluate(XDocument doc, string path)
        {
            // Translation happens before evaluation, so the error message below can show both the
            // written path and the expression that ran.
            var expression = PrepareExpression(path);

            object? result;
            try
            {
                // The namespace manager supplies the prefixes declared in settings for qualified
                // steps such as ns:Root.
                result = doc.XPathEvaluate(expression, _namespaces);
            }
            catch (XPathException ex)
            {
                // Wrapping keeps the original XPathException as inner exception and names the
                // offending rule.
                throw new InvalidOperationException($"XPath non valido '{path}' (tradotto in '{expression}'): {ex.Message}", ex);
            }

            // Expressions such as count(//CF) or string(/Root) return a scalar rather than a node
            // set; they select nothing and are skipped with a warning.
            if (result is string or double or bool)
            {
                Console.Error.WriteLine($"  [avviso] la regola '{path}' non seleziona nodi ma restituisce un valore: ignorata.");
                yield break;
            }

            if (result is not System.Collections.IEnumerable enumerable)
            {
                yield break;
            }

            // Only elements and attributes are yielded; text, comment or processing-instruction
            // nodes selected by an expression are dropped.
            foreach (var item in enumerable)
            {
                switch (item)
                {
                    case XElement e: yield return e; break;
                    case XAttribute a: yield return a; break;
                }
            }
        }

        /// <summary>
        /// Accetta sia XPath vero ('/ns:Root/ns:Field') sia percorsi semplici dove il namespace
        /// si omette ('/Root/Field'). Quando i namespace non sono nel percorso, i passi diventano
        /// predicati su local-name(), così 'a:Root' non corrisponde a 'b:Root'.
        /// Per XPath puro lasciare IgnoreNamespacesInSimplePaths = false.
        /// </summary>
        public string PrepareExpression(string path)
        {
            // A null path is treated like an empty one and rejected rather than matching nothing
            // silently.
            var expression = (path ?? string.Empty).Trim();
            if (expression.Length == 0)
            {
                throw new InvalidOperationException("Path vuoto nelle regole.");
            }

            // A relative path becomes a descendant search: "CF" becomes "//CF" and matches a CF
            // element at any depth; a leading '(' is left for grouped XPath.
            if (!expression.StartsWith('/') && !expression.StartsWith('('))
            {
                expression = "//" + expression;
            }

            // Only paths made of plain name, @name or * steps are rewritten; any ':' or predicate
            // means real XPath and the expression is kept as written.
            if (_settings.IgnoreNamespacesInSimplePaths && !expression.Contains(':') && SimplePath.IsMatch(expression))
            {
                expression = PathStep.Replace(expression, m =>
                {
                    var any = m.Groups["at"].Value == "@" ? "@*" : "*";
                    return $"{m.Groups["sep"].Value}{any}[local-name()='{m.Groups["name"].Value}']";
                });
            }

            return expression;
        }

        /// <summary>Percorso assoluto con indici posizionali; utilizzato nel report.</summary>
        public static string XPathOf(XObject obj)
        {
            switch (obj)
            {
                // Attributes add an "/@name" step to their parent's path, using the local name
                // without a prefix.
                case XAttribute attribute:
                    return PathOfElement(attribute.Parent) + "/@" + attribute.Name.LocalName;
                case XElement element:
                    return PathOfElement(element);
                // Text and comment nodes report their parent element's path, and "/" when they sit
                // at document level.
                case XNode node:
                    return PathOfElement(node.Parent);
                default:
                    return "/";
            }
        }

        private static string PathOfElement(XElement? element)
        {
            if (element == null)
            {
                return "/";
            }

            var steps = new List<string>();
            for (var current = element; current != null; current = current.Parent)
            {
                var name = current.Name.LocalName;
                if (current.Parent != null)
                {
                    // Siblings are compared by full namespaced name, while the step prints only
                    // the local name.
                    var sameName = current.Parent.Elements(current.Name).ToList();
                    // The index is added only when the name repeats: with two Item children the
                    // second appears as /Root/Item[2], a single one as /Root/Item.
                    if (sameName.Count > 1)
                    {
                        // The index is 1-based, as in XPath.
                        var index = sameName.IndexOf(current) + 1;
                        name = $"{name}[{index}]";
                    }
                }
                steps.Add(name);
            }

            // The loop collects steps from the element up to the root, so they are reversed into
            // document order.
            steps.Reverse();
            return "/" + string.Join("/", steps);
        }

        private static readonly Regex SimplePath = new Regex(@"^(?:/{1,2}(?:@?[A-Za-z_][A-Za-z0-9_.\-]*|\*))+$", RegexOptions.Compiled);
        /// <summary>
        /// Captures each step's separator, optional @ and name so the replacement can keep the
        /// separator and choose * or @*.
        /// </summary>
        private static readonly Regex PathStep = new Regex(@"(?<sep>/{1,2})(?<at>@?)(?<name>[A-Za-z_][A-Za-z0-9_.\-]*)", RegexOptions.Compiled);

        /// <summary>
        /// Propagates tells Walk whether the rule also covers the element's unmatched attributes
        /// and its child elements.
        /// </summary>
        private sealed record RuleMatch(SensitiveCategory Category, AnonymizationAction Action, string Source, bool Propagates);
    }
}

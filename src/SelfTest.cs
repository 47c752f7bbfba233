/*
 * Runs a fixed series of check groups and returns whether every check passed. Each group prints a
 * heading and reports its results through Check, which adds to two static counters that Run resets
 * at the start. The groups cover: known checksum vectors, detection of sensitive data inside free
 * text, validity and determinism of generated pseudonyms, end-to-end processing of sample XML and
 * JSON documents with path rules, JSON path pattern matching, agreement between the two formats
 * when they share one transformer, and line-ending preservation through real temporary files.
 * Every group builds its own settings and engines, so the groups share only the counters.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using XmlAnonymizer.Configuration;
using XmlAnonymizer.Core;
using XmlAnonymizer.Strategies;

namespace XmlAnonymizer;

/// <summary>
/// Autotest eseguibile di xmlanon (<c>--selftest</c>): non dipende da framework di unit test e
/// verifica i vettori di controllo noti dell'algoritmo di Luhn, del codice fiscale e della partita
/// IVA, la validita' formale degli identificativi generati, il determinismo della pseudonimizzazione
/// e il comportamento end-to-end su un documento e su una struttura di esempio, sia in XML sia in JSON.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Pass and fail tallies for the current run. They are static, so Run must reset them before
    /// the groups start, and every group must report through Check for the final summary to count
    /// it.
    /// </summary>
    private static int _passed;
    private static int _failed;

    /// <returns><c>true</c> quando tutte le verifiche hanno avuto esito positivo.</returns>
    public static bool Run(AnonymizerSettings userSettings, string salt)
    {
        // Resetting here keeps a second call to Run from adding to the totals of the first.
        _passed = 0;
        _failed = 0;

        Console.WriteLine("=== xmlanon self-test ===");
        Console.WriteLine();

        KnownVectors();
        ContentDetection();
        GeneratedValues(salt);
        Determinism(salt);
        EndToEnd(salt);
        JsonPaths();
        EndToEndJson(salt);
        CrossFormat(salt);
        LineEndingRoundTrip(salt);

        Console.WriteLine();
        Console.WriteLine($"Esiti: {_passed} ok, {_failed} falliti.");
        // True only when no check failed, so a run where every group reports success, or where no
        // check ran at all, returns true.
        return _failed == 0;
    }

    /// <summary>
    /// Records one outcome and prints an ok or FAIL line. The optional detail is printed only on
    /// failure, where it usually shows the value actually produced.
    /// </summary>
    private static void Check(string name, bool condition, string? detail = null)
    {
        if (condition)
        {
            _passed++;
            Console.WriteLine("  [ ok ] " + name);
        }
        else
        {
            _failed++;
            // A null detail adds nothing, so a failure without detail prints just the name.
            Console.WriteLine("  [FAIL] " + name + (detail == null ? string.Empty : " - " + detail));
        }
    }

    private static void KnownVectors()
    {
        Console.WriteLine("Vettori di controllo noti");
        // FiscalCodeCheckChar takes the first 15 characters of a code and must return the 16th,
        // here 'Z', as shown in the label.
        Check("codice fiscale MRTMTT25D09F205Z",
            ItalianCodes.FiscalCodeCheckChar("MRTMTT25D09F205") == 'Z');
        Check("codice fiscale RSSMRA80A01H501U", ItalianCodes.IsValidFiscalCode("RSSMRA80A01H501U"));
        // Same code as the valid one above with only the final check character changed from U to
        // A, so rejection proves the check character is verified.
        Check("codice fiscale errato rifiutato", !ItalianCodes.IsValidFiscalCode("RSSMRA80A01H501A"));
        Check("partita IVA 00743110157", ItalianCodes.IsValidVatNumber("00743110157"));
        Check("partita IVA 00159560366", ItalianCodes.IsValidVatNumber("00159560366"));
        // Differs from the valid 00743110157 only in the last digit, which is the check digit.
        Check("partita IVA errata rifiutata", !ItalianCodes.IsValidVatNumber("00743110158"));
        Check("IBAN IT60X0542811101000000123456", ItalianCodes.IsValidIban("IT60X0542811101000000123456"));
        // The argument is the 22-digit BBAN without its CIN, and the expected 'X' is the CIN found
        // in the IBAN checked above.
        Check("CIN italiano", ItalianCodes.ItalianBbanCheckChar("0542811101000000123456") == 'X');
        // Same IBAN as the valid one with its check digits changed from 60 to 61.
        Check("IBAN errato rifiutato", !ItalianCodes.IsValidIban("IT61X0542811101000000123456"));
        Check("Luhn 4111111111111111", ItalianCodes.IsValidLuhn("4111111111111111"));
        // Only the final Luhn digit differs from the valid number above.
        Check("Luhn errato rifiutato", !ItalianCodes.IsValidLuhn("4111111111111112"));
        Console.WriteLine();
    }

    /// <summary>Il rilevamento nel contenuto deve trovare il dato anche quando non e' delimitato.</summary>
    private static void ContentDetection()
    {
        Console.WriteLine("Riconoscimento per contenuto nel testo libero");
        // Default settings, so these checks exercise the built-in detection rules only.
        var detector = new ContentDetector(new AnonymizerSettings());

        // Returns the value of the first detection of the requested category, or null when there
        // is none. Comparing the exact text verifies that the detected span stops at the right
        // boundary and does not swallow the next word or punctuation mark.
        string? Found(string text, SensitiveCategory category)
            => detector.Detect(text).FirstOrDefault(d => d.Category == category)?.Value;

        Check("IBAN seguito da altre parole",
            Found("accredito su IT13C0200812345000103245678 anziche sul conto", SensitiveCategory.Iban)
                == "IT13C0200812345000103245678");
        Check("IBAN a inizio testo seguito da parole",
            Found("IT13C0200812345000103245678 e' il nuovo conto", SensitiveCategory.Iban)
                == "IT13C0200812345000103245678");
        Check("IBAN seguito da punteggiatura",
            Found("accredito su IT13C0200812345000103245678, grazie", SensitiveCategory.Iban)
                == "IT13C0200812345000103245678");
        Check("IBAN a fine testo",
            Found("accredito su IT13C0200812345000103245678", SensitiveCategory.Iban)
                == "IT13C0200812345000103245678");
        // The expected value keeps the spaces, so detection reports the grouped text as it appears
        // rather than a compacted form.
        Check("IBAN scritto a gruppi",
            Found("conto IT13 C020 0812 3450 0010 3245 678 presso la filiale", SensitiveCategory.Iban)
                == "IT13 C020 0812 3450 0010 3245 678");
        // The last digit is changed from 8 to 9, which breaks the IBAN checksum. Expecting null
        // shows that detection validates the checksum and not just the shape.
        Check("stringa simile ma non valida ignorata",
            Found("codice IT13C0200812345000103245679 non valido", SensitiveCategory.Iban) == null);
        Check("carta di credito fra parole",
            Found("addebito su 4539578763621486 del cliente", SensitiveCategory.CreditCard)
                == "4539578763621486");
        Check("codice fiscale fra parole",
            Found("il CF FRRGPP68T09L219C risulta attivo", SensitiveCategory.FiscalCode) == "FRRGPP68T09L219C");
        Console.WriteLine();
    }

    /// <summary>
    /// Pseudonymizes 500 distinct seeds per category, counts how many results fail the same
    /// validators used in KnownVectors, and reports one check per category with the failure count
    /// as detail.
    /// </summary>
    private static void GeneratedValues(string salt)
    {
        Console.WriteLine("Validita' formale dei valori generati (500 campioni per tipo)");
        var transformer = new ValueTransformer(new AnonymizerSettings(), salt);

        int badFiscal = 0, badVat = 0, badIban = 0, badCard = 0;
        for (int i = 0; i < 500; i++)
        {
            // A different seed on each iteration gives 500 different inputs per category, for
            // example "campione-0" to "campione-499".
            string seed = $"campione-{i}";
            if (!ItalianCodes.IsValidFiscalCode(transformer.Transform(seed, SensitiveCategory.FiscalCode, AnonymizationAction.Pseudonymize))) badFiscal++;
            if (!ItalianCodes.IsValidVatNumber(transformer.Transform(seed, SensitiveCategory.VatNumber, AnonymizationAction.Pseudonymize))) badVat++;
            if (!ItalianCodes.IsValidIban(transformer.Transform(seed, SensitiveCategory.Iban, AnonymizationAction.Pseudonymize))) badIban++;
            if (!ItalianCodes.IsValidLuhn(transformer.Transform(seed, SensitiveCategory.CreditCard, AnonymizationAction.Pseudonymize))) badCard++;
        }
        Check("codici fiscali generati validi", badFiscal == 0, $"{badFiscal} non validi");
        Check("partite IVA generate valide", badVat == 0, $"{badVat} non valide");
        Check("IBAN generati validi", badIban == 0, $"{badIban} non validi");
        Check("carte generate con Luhn valido", badCard == 0, $"{badCard} non valide");

        string email = transformer.Transform("mario.rossi@acme.it", SensitiveCategory.Email, AnonymizationAction.Pseudonymize);
        // The generated address must keep an '@' and end with example.com.
        Check("email generata plausibile", email.Contains('@') && email.EndsWith("example.com", StringComparison.Ordinal), email);

        string birth = transformer.Transform("1980-01-01", SensitiveCategory.BirthDate, AnonymizationAction.Pseudonymize);
        // The pseudonymized date must parse with the same pattern as its input, showing that the
        // output format follows the input format.
        Check("data di nascita nel formato originale", DateTime.TryParseExact(birth, "yyyy-MM-dd", null, DateTimeStyles.None, out _), birth);

        string italianBirth = transformer.Transform("01/01/1980", SensitiveCategory.BirthDate, AnonymizationAction.Pseudonymize);
        Check("data gg/mm/aaaa nel formato originale", DateTime.TryParseExact(italianBirth, "dd/MM/yyyy", null, DateTimeStyles.None, out _), italianBirth);

        string health = transformer.Transform("diabete mellito tipo 2", SensitiveCategory.Health, AnonymizationAction.Pseudonymize);
        // Pseudonymizing a health value yields an "ANON-" token that contains none of the original
        // words, rather than a plausible replacement.
        Check("dato sanitario non pseudonimizzato in valore plausibile", !health.Contains("diabete", StringComparison.OrdinalIgnoreCase) && health.StartsWith("ANON-", StringComparison.Ordinal), health);

        // La spaziatura iniziale e finale non fa parte del valore: viene preservata.
        string padded = transformer.Transform("\n    Rossi\n  ", SensitiveCategory.Surname, AnonymizationAction.Pseudonymize);
        // Only the trimmed core is transformed; the newline and spaces around it must come back
        // unchanged.
        Check("spaziatura iniziale/finale preservata", padded.StartsWith("\n    ", StringComparison.Ordinal) && padded.EndsWith("\n  ", StringComparison.Ordinal));

        string masked = transformer.Transform("RSSMRA80A01H501U", SensitiveCategory.FiscalCode, AnonymizationAction.PartialMask);
        // PartialMask must keep all 16 characters and leave the first two ("RS") and last two
        // ("1U") in place.
        Check("PartialMask conserva lunghezza ed estremi", masked.Length == 16 && masked.StartsWith("RS", StringComparison.Ordinal) && masked.EndsWith("1U", StringComparison.Ordinal), masked);
        Console.WriteLine();
    }

    private static void Determinism(string salt)
    {
        Console.WriteLine("Determinismo");
        var settings = new AnonymizerSettings();
        // Two separate instances with the same salt, so equal results show determinism across
        // instances rather than a cache inside one instance.
        var a = new ValueTransformer(settings, salt);
        var b = new ValueTransformer(settings, salt);
        // Same settings and a salt with a suffix added, to show that the salt takes part in the
        // derivation.
        var other = new ValueTransformer(settings, salt + "-diverso");

        string first = a.Transform("Rossi", SensitiveCategory.Surname, AnonymizationAction.Pseudonymize);
        string repeated = b.Transform("Rossi", SensitiveCategory.Surname, AnonymizationAction.Pseudonymize);
        string differentSalt = other.Transform("Rossi", SensitiveCategory.Surname, AnonymizationAction.Pseudonymize);
        // Reuses instance b on an upper-case, padded variant. The result is compared, after
        // trimming, with the output of instance a for "Rossi".
        string normalized = b.Transform("  ROSSI  ", SensitiveCategory.Surname, AnonymizationAction.Pseudonymize);
        string different = a.Transform("Bianchi", SensitiveCategory.Surname, AnonymizationAction.Pseudonymize);

        Check("stesso salt, stesso valore -> stesso risultato", first == repeated, $"{first} / {repeated}");
        // Trim is needed because the surrounding spaces are carried into the output, as checked in
        // GeneratedValues.
        Check("normalizzazione: maiuscole e spazi non cambiano l'esito", normalized.Trim() == first, $"{normalized.Trim()} / {first}");
        Check("salt diverso -> risultato diverso", first != differentSalt, $"{first} / {differentSalt}");
        Check("valori diversi -> risultati diversi", first != different, $"{first} / {different}");
        Console.WriteLine();
    }

    private static void EndToEnd(string salt)
    {
        Console.WriteLine("Prova end-to-end su XML");
        var settings = new AnonymizerSettings();
        // Excludes elements named MessageId, which the check below expects to be left unchanged.
        settings.ExcludeNames.Add("MessageId");
        // The rule targets the Riservato ancestor, but the check below reads the child Diagnosi,
        // so a path rule also covers the text below the matched element.
        settings.IncludePaths.Add(new PathRule { Path = "//Riservato", Category = "Health" });

        // The engine is built from settings and salt, and the rules above must already be in place
        // when it is created.
        var engine = new XmlAnonymizationEngine(settings, salt);
        // PreserveWhitespace keeps the indentation text nodes; the indentation check depends on them.
        var document = XDocument.Parse("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Pratica id=\"ABC-123\">\r\n  <Cliente cf=\"RSSMRA80A01H501U\">\r\n    <Cognome>Rossi</Cognome>\r\n    <Nome>Mario</Nome>\r\n    <Email>mario.rossi@acme.it</Email>\r\n    <Indirizzo>Via Torino 15</Indirizzo>\r\n  </Cliente>\r\n  <MessageId>3f2a-99-technical</MessageId>\r\n  <Note><![CDATA[Contattare MRTMTT25D09F205Z al 3331234567]]></Note>\r\n  <Riservato>\r\n    <Diagnosi>diabete mellito</Diagnosi>\r\n  </Riservato>\r\n</Pratica>", LoadOptions.PreserveWhitespace);

        // Reads the text of the first element with the given name in the processed document.
        string Value(string name) => document.Descendants(name).First().Value;
        var report = new FileReport { InputFile = "(self-test)" };
        // Process changes the document in place and records each change in the report, so every
        // check below reads the same XDocument after anonymization.
        engine.Process(document, report);

        Check("cognome sostituito", Value("Cognome") != "Rossi", Value("Cognome"));
        Check("nome sostituito", Value("Nome") != "Mario", Value("Nome"));
        Check("email sostituita", Value("Email").EndsWith("example.com", StringComparison.Ordinal), Value("Email"));
        Check("indirizzo sostituito", Value("Indirizzo") != "Via Torino 15", Value("Indirizzo"));

        // The null-forgiving operator assumes the cf attribute survives processing, since only its
        // value is expected to change.
        string cf = document.Descendants("Cliente").First().Attribute("cf")!.Value;
        Check("attributo cf sostituito con un CF valido", cf != "RSSMRA80A01H501U" && ItalianCodes.IsValidFiscalCode(cf), cf);

        Check("tag escluso per nome non toccato", Value("MessageId") == "3f2a-99-technical", Value("MessageId"));

        var note = document.Descendants("Note").First();
        // The note's first child must still be a CDATA node after its content has been rewritten.
        Check("nodo CDATA preservato", note.FirstNode is XCData, note.FirstNode?.NodeType.ToString());
        Check("codice fiscale nel testo libero sostituito",
            !note.Value.Contains("MRTMTT25D09F205Z", StringComparison.Ordinal), note.Value);
        Check("numero di telefono nel testo libero sostituito",
            !note.Value.Contains("3331234567", StringComparison.Ordinal), note.Value);
        // Only the detected substrings are replaced; the words "Contattare " and " al " around
        // them must remain.
        Check("testo circostante conservato",
            note.Value.StartsWith("Contattare ", StringComparison.Ordinal) && note.Value.Contains(" al "), note.Value);

        // The check expects the text "REDACTED", not the "ANON-" token seen when a health value is
        // pseudonymized directly.
        Check("dato sanitario oscurato tramite regola XPath", Value("Diagnosi").Contains("REDACTED", StringComparison.Ordinal), Value("Diagnosi"));

        // L'indentazione originale non viene riformattata: il documento resta leggibile come quello di partenza.
        string output = document.ToString(SaveOptions.DisableFormatting);
        // CRLF is turned into LF before searching so the check holds whichever line ending the
        // output uses. The detail shows at most the first 120 characters, and Math.Min avoids a
        // range error on shorter output.
        Check("indentazione originale preservata", output.Replace("\r\n", "\n").Contains("\n    <Cognome>", StringComparison.Ordinal), output[..Math.Min(120, output.Length)]);

        // Eight changes are expected at minimum: surname, name, email, address, the cf attribute,
        // the fiscal code and phone number in the note, and the diagnosis.
        Check("report popolato", report.ChangeCount >= 8, $"{report.ChangeCount} modifiche");

        // Lo stesso documento di partenza, rianonimizzato, deve produrre lo stesso output.
        var reparsed = XDocument.Parse("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Pratica id=\"ABC-123\">\r\n  <Cliente cf=\"RSSMRA80A01H501U\">\r\n    <Cognome>Rossi</Cognome>\r\n    <Nome>Mario</Nome>\r\n    <Email>mario.rossi@acme.it</Email>\r\n    <Indirizzo>Via Torino 15</Indirizzo>\r\n  </Cliente>\r\n  <MessageId>3f2a-99-technical</MessageId>\r\n  <Note><![CDATA[Contattare MRTMTT25D09F205Z al 3331234567]]></Note>\r\n  <Riservato>\r\n    <Diagnosi>diabete mellito</Diagnosi>\r\n  </Riservato>\r\n</Pratica>", LoadOptions.PreserveWhitespace);
        // A fresh engine on a separately parsed copy, with a discarded report. Identical output
        // requires the result to depend only on input, settings and salt.
        new XmlAnonymizationEngine(settings, salt).Process(reparsed, new FileReport());
        Check("due esecuzioni producono lo stesso output", string.Equals(output, reparsed.ToString(SaveOptions.DisableFormatting), StringComparison.Ordinal));
        Console.WriteLine();
    }

    /// <summary>
    /// Copre la traduzione dei path XPath sul percorso JSON: funzioni pure, senza inventare JSON.
    /// </summary>
    private static void JsonPaths()
    {
        Console.WriteLine("Traduzione dei path sul JSON");

        // Segments builds the JSON path as the engine would see it; Matches parses the pattern
        // each time and tests it against that path.
        Check("//cognome trova /cliente/cognome", Matches("//cognome", Segments("cliente", "cognome")));
        Check("path assoluto /cliente/cognome", Matches("/cliente/cognome", Segments("cliente", "cognome")));
        // An absolute pattern is anchored at the root, so /cognome cannot match the path
        // /cliente/cognome.
        Check("path assoluto non risale oltre la radice", !Matches("/cognome", Segments("cliente", "cognome")));
        Check("nome senza slash equivale a //nome", Matches("cognome", Segments("cliente", "cognome")));
        Check("wildcard di livello", Matches("/cliente/*/email", Segments("cliente", "contatti", "email")));

        // Trasparenza degli array: //righe/nota deve trovare le note di righe, non le sole righe[n] dirette.
        Check("array trasparente: //righe/nota copre righe[0]", Matches("//righe/nota", Segments("righe[0]", "nota")));
        // An explicit index matches only the array element with that zero-based index.
        Check("indice esplicito righe[1]", Matches("//righe[1]/nota", Segments("righe[1]", "nota")));
        Check("indice esplicito non prende l'altro elemento", !Matches("//righe[1]/nota", Segments("righe[0]", "nota")));
        // [*] matches any element of the array but requires the segment to carry an index.
        Check("righe[*] richiede un elemento di array", Matches("//righe[*]/nota", Segments("righe[0]", "nota")));

        // Names are compared after normalization, so a PascalCase pattern matches a snake_case
        // property.
        Check("nome normalizzato: //CodiceFiscale trova codice_fiscale",
            Matches("//CodiceFiscale", Segments("cliente", "codice_fiscale")));
        // JSON has no attributes, so a pattern written with @autore matches the property autore.
        Check("@attr letto come proprieta'", Matches("//note/@autore", Segments("note", "autore")));

        // Supported = false segnala un'incongruenza fra formati senza inventare un risultato.
        var predicate = JsonPathPattern.Parse("//Riga[@tipo='PF']/Cognome");
        Check("predicato XPath segnalato come non applicabile al JSON",
            !predicate.Supported, predicate.UnsupportedReason);

        var prefixed = JsonPathPattern.Parse("//n0:Cliente/n0:Cognome");
        // The namespace prefix n0 has no JSON counterpart, so the pattern is marked unsupported
        // and its reason is shown as detail.
        Check("prefisso di namespace segnalato come non applicabile al JSON", !prefixed.Supported, prefixed.UnsupportedReason);
        Console.WriteLine();
    }

    /// <summary>
    /// Runs the same scenarios as EndToEnd on a JSON document with arrays, numbers, booleans and
    /// null, plus rules for removal and array indexes.
    /// </summary>
    private static void EndToEndJson(string salt)
    {
        Console.WriteLine("Prova end-to-end su JSON");
        var settings = new AnonymizerSettings();
        settings.ExcludeNames.Add("MessageId");
        settings.IncludePaths.Add(new PathRule { Path = "//riservato", Category = "Health" });
        // The rule uses XPath attribute syntax, which the JSON engine is expected to apply to the
        // autore property.
        settings.IncludePaths.Add(new PathRule { Path = "//note/@autore", Category = "FullName" });
        // RemoveNode is expected to delete the temporaneo property entirely, as checked further
        // down.
        settings.IncludePaths.Add(new PathRule { Path = "//temporaneo", Action = "RemoveNode" });
        // Positions in path rules count from zero, as in the report paths: the array-index check
        // expects the second row, righe[1], to be redacted and the first to stay "Canone", unlike
        // XPath positions, which start at one.
        settings.IncludePaths.Add(new PathRule { Path = "//righe[1]/descrizione", Action = "Redact" });

        var engine = new JsonAnonymizationEngine(settings, salt);
        var document = JsonNode.Parse("{\r\n  \"messageId\": \"3f2a-99-technical\",\r\n  \"cliente\": {\r\n    \"codice_fiscale\": \"RSSMRA80A01H501U\",\r\n    \"cognome\": \"Rossi\",\r\n    \"nome\": \"Mario\",\r\n    \"email\": \"mario.rossi@acme.it\",\r\n    \"telefoni\": [ \"3331234567\", \"0245678901\" ],\r\n    \"eta\": 45\r\n  },\r\n  \"note\": {\r\n    \"autore\": \"Giulia Neri\",\r\n    \"testo\": \"Contattare MRTMTT25D09F205Z al 3331234567\"\r\n  },\r\n  \"riservato\": {\r\n    \"diagnosi\": \"diabete mellito\"\r\n  },\r\n  \"righe\": [\r\n    { \"descrizione\": \"Canone\", \"imponibile\": 1200.00, \"attiva\": true, \"extra\": null },\r\n    { \"descrizione\": \"Intervento\", \"imponibile\": 350.00, \"attiva\": false, \"extra\": null }\r\n  ],\r\n  \"temporaneo\": { \"chiave\": \"valore\" }\r\n}")!;

        var report = new FileReport { InputFile = "(self-test)" };
        // Like the XML engine, Process changes the JsonNode tree in place and fills the report.
        engine.Process(document, report);

        var client = document["cliente"]!.AsObject();
        string surname = client["cognome"]!.GetValue<string>();
        Check("cognome sostituito", surname != "Rossi", surname);

        string cf = client["codice_fiscale"]!.GetValue<string>();
        Check("nome snake_case riconosciuto, CF sostituito con uno valido", cf != "RSSMRA80A01H501U" && ItalianCodes.IsValidFiscalCode(cf), cf);

        string email = client["email"]!.GetValue<string>();
        Check("email sostituita", email.EndsWith("example.com", StringComparison.Ordinal), email);

        var phones = client["telefoni"]!.AsArray();
        // The array must still hold two elements, and the first must still be a JSON string after
        // replacement.
        Check("array preservato come array di stringhe", phones.Count == 2 && phones[0]!.GetValueKind() == System.Text.Json.JsonValueKind.String);
        // No sample value names "telefono" directly; this check passes only if the plural
        // "telefoni" is reduced to its singular before rules are matched.
        Check("plurale singolarizzato: la regola su 'telefono' copre 'telefoni'",
            phones[0]!.GetValue<string>() != "3331234567", phones[0]!.GetValue<string>());

        // The exclusion was added as "MessageId", but the property is "messageId", so the check
        // expects names to match regardless of case.
        Check("proprieta' esclusa per nome non toccata", document["messageId"]!.GetValue<string>() == "3f2a-99-technical");

        string authorName = document["note"]!["autore"]!.GetValue<string>();
        Check("regola scritta con @attr applicata alla proprieta' JSON", authorName != "Giulia Neri", authorName);

        string noteText = document["note"]!["testo"]!.GetValue<string>();
        Check("codice fiscale nel testo libero sostituito", !noteText.Contains("MRTMTT25D09F205Z", StringComparison.Ordinal), noteText);
        Check("numero di telefono nel testo libero sostituito", !noteText.Contains("3331234567", StringComparison.Ordinal), noteText);
        Check("testo circostante conservato", noteText.StartsWith("Contattare ", StringComparison.Ordinal) && noteText.Contains(" al "), noteText);

        Check("dato sanitario oscurato tramite regola di path", document["riservato"]!["diagnosi"]!.GetValue<string>().Contains("REDACTED", StringComparison.Ordinal));
        // ContainsKey shows that the property is gone, not just set to null.
        Check("RemoveNode elimina la proprieta'", !document.AsObject().ContainsKey("temporaneo"));

        var rows = document["righe"]!.AsArray();
        Check("indice di array: oscurata solo righe[1]", rows[0]!["descrizione"]!.GetValue<string>() == "Canone"
            && rows[1]!["descrizione"]!.GetValue<string>().Contains("REDACTED", StringComparison.Ordinal));
        // The raw text "1200.00" must survive, trailing zeros included, so untouched numbers are
        // not re-serialized as 1200.
        Check("numero senza regola invariato, formato compreso", rows[0]!["imponibile"]!.ToJsonString() == "1200.00", rows[0]!["imponibile"]!.ToJsonString());
        Check("numero senza regola invariato (intero)", document["cliente"]!["eta"]!.GetValue<int>() == 45);
        Check("booleani invariati", rows[0]!["attiva"]!.GetValue<bool>() && !rows[1]!["attiva"]!.GetValue<bool>());
        // ContainsKey is needed because the indexer returns null both for a JSON null and for a
        // missing key.
        Check("null preservato", rows[0]!.AsObject().ContainsKey("extra") && rows[0]!["extra"] == null);

        var keys = document.AsObject().Select(p => p.Key).ToList();
        // Anonymization must not reorder properties: messageId must still come before cliente.
        Check("ordine delle proprieta' preservato", keys[0] == "messageId" && keys[1] == "cliente", string.Join(", ", keys));

        // Report paths start at the root with "/" and show array positions as zero-based indexes
        // in brackets; the detail lists up to four paths.
        Check("path del report nello stile /cliente/telefoni[0]", report.Changes.Any(c => c.Path == "/cliente/telefoni[0]"), string.Join(" | ", report.Changes.Take(4).Select(c => c.Path)));
        // At least eight changes, like the XML case, counting the values the rules and detection
        // are expected to replace.
        Check("report popolato", report.ChangeCount >= 8, $"{report.ChangeCount} modifiche");

        var rerun = JsonNode.Parse("{\r\n  \"messageId\": \"3f2a-99-technical\",\r\n  \"cliente\": {\r\n    \"codice_fiscale\": \"RSSMRA80A01H501U\",\r\n    \"cognome\": \"Rossi\",\r\n    \"nome\": \"Mario\",\r\n    \"email\": \"mario.rossi@acme.it\",\r\n    \"telefoni\": [ \"3331234567\", \"0245678901\" ],\r\n    \"eta\": 45\r\n  },\r\n  \"note\": {\r\n    \"autore\": \"Giulia Neri\",\r\n    \"testo\": \"Contattare MRTMTT25D09F205Z al 3331234567\"\r\n  },\r\n  \"riservato\": {\r\n    \"diagnosi\": \"diabete mellito\"\r\n  },\r\n  \"righe\": [\r\n    { \"descrizione\": \"Canone\", \"imponibile\": 1200.00, \"attiva\": true, \"extra\": null },\r\n    { \"descrizione\": \"Intervento\", \"imponibile\": 350.00, \"attiva\": false, \"extra\": null }\r\n  ],\r\n  \"temporaneo\": { \"chiave\": \"valore\" }\r\n}")!;
        new JsonAnonymizationEngine(settings, salt).Process(rerun, new FileReport());
        // The full serialized text is compared, which covers values, property order and number
        // formats at once.
        Check("due esecuzioni producono lo stesso output", string.Equals(document.ToJsonString(), rerun.ToJsonString(), StringComparison.Ordinal));
        Console.WriteLine();
    }

    /// <summary>
    /// Both engines share one ValueTransformer, so the same input in the same category must give
    /// the same pseudonym in XML and JSON.
    /// </summary>
    private static void CrossFormat(string salt)
    {
        Console.WriteLine("Coerenza fra XML e JSON");
        var settings = new AnonymizerSettings();
        var transformer = new ValueTransformer(settings, salt);

        var xml = XDocument.Parse("<Pratica><Cognome>Rossi</Cognome><Email>mario.rossi@acme.it</Email></Pratica>");
        // This constructor takes an existing transformer instead of a salt.
        new XmlAnonymizationEngine(settings, transformer).Process(xml, new FileReport());

        var json = JsonNode.Parse("{ \"cognome\": \"Rossi\", \"email\": \"mario.rossi@acme.it\" }")!;
        new JsonAnonymizationEngine(settings, transformer).Process(json, new FileReport());

        string xmlSurname = xml.Descendants("Cognome").First().Value;
        string jsonSurname = json["cognome"]!.GetValue<string>();
        Check("stesso cognome -> stesso pseudonimo nei due formati", xmlSurname == jsonSurname, $"{xmlSurname} / {jsonSurname}");

        string xmlEmail = xml.Descendants("Email").First().Value;
        string jsonEmail = json["email"]!.GetValue<string>();
        Check("stessa email -> stesso pseudonimo nei due formati", xmlEmail == jsonEmail, $"{xmlEmail} / {jsonEmail}");
        Console.WriteLine();
    }

    /// <summary>
    /// Verifica che il terminatore di riga del file di partenza e l'eventuale newline finale
    /// siano conservati nell'output, sia in XML sia in JSON.
    /// </summary>
    private static void LineEndingRoundTrip(string salt)
    {
        Console.WriteLine("Terminatore di riga conservato");

        // A unique folder under the system temp path, named with a 32-digit hex GUID, so the files
        // cannot clash with others.
        string directory = Path.Combine(Path.GetTempPath(), "xmlanon-selftest-" + Guid.NewGuid().ToString("N"));

        // Writes the body with the chosen line ending, processes it from file to file, reads the
        // result back, and records two checks. The file extension decides between the XML and JSON
        // engines.
        void RoundTrip(string name, string body, string newLine, bool preserveWhitespace, bool trailing)
        {
            bool isXml = name.EndsWith(".xml", StringComparison.Ordinal);
            string title = (isXml ? "XML" : "JSON") + " " + (newLine == "\r\n" ? "CRLF" : "LF")
                + (preserveWhitespace ? string.Empty : ", indentazione rigenerata")
                + (trailing ? string.Empty : ", senza newline finale");
            var input = Path.Combine(directory, name);
            var output = Path.Combine(directory, "out-" + name);
            // ReplaceLineEndings rewrites every CRLF in the body to the chosen ending, including
            // the one inside the CDATA. The final newline is added only when trailing is true, and
            // the file is written as UTF-8 without a BOM.
            File.WriteAllText(input, body.ReplaceLineEndings(newLine) + (trailing ? newLine : string.Empty),
                new UTF8Encoding(false));
            // With PreserveWhitespace off the indentation is regenerated, yet the line ending must
            // still follow the input.
            var settings = new AnonymizerSettings { PreserveWhitespace = preserveWhitespace };
            IAnonymizationEngine engine = isXml ? new XmlAnonymizationEngine(settings, salt) : new JsonAnonymizationEngine(settings, salt);
            engine.ProcessFile(input, output, false);
            string result = File.ReadAllText(output);
            // The output must contain the chosen ending and be unchanged by normalizing to it. For
            // the LF case, any CRLF would be rewritten and the comparison would fail.
            Check(title + ": terminatore conservato", result.Contains(newLine, StringComparison.Ordinal) && result.ReplaceLineEndings(newLine) == result, Visible(result));
            // A final newline must be present exactly when the input had one, so it is neither
            // dropped nor added.
            Check(title + ": newline finale " + (trailing ? "conservato" : "non aggiunto"), result.EndsWith(newLine, StringComparison.Ordinal) == trailing, Visible(result));
        }

        // The folder is created before the try block so the finally block always has something to
        // delete.
        Directory.CreateDirectory(directory);
        try
        {
            // The CDATA holds a line break inside its text, so the check covers breaks inside
            // character data as well as between elements.
            const string xmlBody = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Pratica>\r\n  <Cognome>Rossi</Cognome>\r\n  <Note><![CDATA[due\r\nrighe]]></Note>\r\n</Pratica>";
            const string jsonBody = "{\r\n  \"cognome\": \"Rossi\",\r\n  \"note\": \"una riga\"\r\n}";

            RoundTrip("crlf.xml", xmlBody, "\r\n", preserveWhitespace: true, trailing: true);
            RoundTrip("lf.xml", xmlBody, "\n", preserveWhitespace: true, trailing: true);
            RoundTrip("indent.xml", xmlBody, "\n", preserveWhitespace: false, trailing: true);
            // CRLF without a final newline; the output must not gain one.
            RoundTrip("secco.xml", xmlBody, "\r\n", preserveWhitespace: true, trailing: false);

            RoundTrip("crlf.json", jsonBody, "\r\n", preserveWhitespace: true, trailing: true);
            RoundTrip("lf.json", jsonBody, "\n", preserveWhitespace: true, trailing: true);
            RoundTrip("secco.json", jsonBody, "\n", preserveWhitespace: true, trailing: false);
        }
        finally
        {
            // Only IOException is ignored, so a leftover folder does not turn a finished test into
            // an error.
            try { Directory.Delete(directory, recursive: true); } catch (IOException) { }
        }
        Console.WriteLine();
    }

    /// <summary>
    /// Shows \r and \n as escapes so line endings are readable in a FAIL detail.
    /// </summary>
    private static string Visible(string text) => text.Replace("\r", "\\r", StringComparison.Ordinal).Replace("\n", "\\n", StringComparison.Ordinal);

    /// <summary>
    /// Builds path segments from strings: "righe[1]" becomes name "righe" with index 1, and "nota"
    /// becomes name "nota" with no index. The index is taken between '[' and the last character, so
    /// each indexed part must end with ']'.
    /// </summary>
    internal static List<JsonPathSegment> Segments(params string[] parts)
    {
        var segments = new List<JsonPathSegment>();
        foreach (string p in parts)
        {
            int bracket = p.IndexOf('[');
            segments.Add(bracket < 0
                ? new JsonPathSegment(p, null)
                : new JsonPathSegment(p[..bracket], int.Parse(p[(bracket + 1)..^1])));
        }
        return segments;
    }

    /// <summary>
    /// Parses the pattern on every call, so each check tests both parsing and matching.
    /// </summary>
    internal static bool Matches(string pattern, List<JsonPathSegment> segments)
        => JsonPathPattern.Parse(pattern).Matches(segments);
}

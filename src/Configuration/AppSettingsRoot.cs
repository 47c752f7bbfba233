using System.Text.Json;
using System.Text.Json.Serialization;

namespace XmlAnonymizer.Configuration
{
    /// <summary>
    /// Radice dell'appsettings.json.
    /// </summary>
    public sealed class AppSettingsRoot
    {
        /// <summary>
        /// This is null when the section is missing from the file.
        /// </summary>
        public AnonymizerSettings? Anonymization { get; set; }

    }

    /// <summary>Una regola per percorso (XPath o notazione semplificata).</summary>
    public sealed class PathRule
    {
        /// <summary>XPath o percorso semplice, es. "/Root/CF" o "/Root/@id". Si applica a nodo e attributo.</summary>
        public string Path { get; set; } = string.Empty;
        /// <summary>Categoria logica; se assente o non riconosciuta vale FreeText.</summary>
        public string? Category { get; set; }
        /// <summary>Azione esplicita. Se assente si applica l'azione di default della categoria.</summary>
        public string? Action { get; set; }
        /// <summary>L'intero sottoalbero partecipa all'anonimizzazione. Default: true.</summary>
        public bool IncludeDescendants { get; set; } = true;
        /// <summary>Riferimento informativo (es. "Art. 26 ZZ", "SCHEMA §2.14"). Non interpretato.</summary>
        public string? Note { get; set; }
    }

    /// <summary>
    /// Nomi di nodi e attributi da associare a una categoria.
    /// Utile quando lo stesso dato compare in nodi diversi sotto nomi diversi.
    /// </summary>
    public sealed class NameRule
    {
        public string Category { get; set; } = string.Empty;
        /// <summary>Confronto case-insensitive sul local-name.</summary>
        public List<string> Names { get; set; } = new List<string>();
        /// <summary>Regex case-insensitive con ^...$ implicito (include match del nome completo).</summary>
        public List<string> Patterns { get; set; } = new List<string>();
    }

    public sealed class AnonymizerSettings
    {
        // -------------------------------------------------------------- pseudonimizzazione

        /// <summary>
        /// Salt inline. Ha la precedenza sulla variabile XMLANON_SALT: utile per la riproducibilità
        /// ma NON per la sicurezza (resta in chiaro nel file, vedi documentazione).
        /// </summary>
        public string? Salt { get; set; }

        /// <summary>Lunghezza dell'hash dentro il token. 12 esadecimali = 48 bit: adeguato per milioni di valori unici.</summary>
        public int HashLength { get; set; } = 12;

        /// <summary>Riporta i valori a una forma canonica prima di hashare.</summary>
        public bool NormalizeBeforeHashing { get; set; } = true;

        /// <summary>Formato del token; {0} riceve l'hash e {1} la categoria, es. ANON-9F3A12BC4D5E.</summary>
        public string TokenFormat { get; set; } = "ANON-{0}";
        /// <summary>Formato della redazione; {0} riceve la categoria, es. [REDACTED:FULLNAME].</summary>
        public string RedactionFormat { get; set; } = "[REDACTED:{0}]";
        public char MaskCharacter { get; set; } = '*';
        public int PartialMaskKeepStart { get; set; } = 2;
        public int PartialMaskKeepEnd { get; set; } = 2;

        /// <summary>Spostamento massimo, in giorni, applicato alle date.</summary>
        public int DateShiftMaxDays { get; set; } = 365;
        /// <summary>Conserva l'anno quando una data viene generalizzata.</summary>
        public bool KeepDateYear { get; set; } = false;

        public string PseudonymEmailDomain { get; set; } = "example.com";

        // -------------------------------------------------------------- perimetro

        /// <summary>Azione predefinita quando la regola che ha colto il nodo non ne indica una.</summary>
        public string DefaultAction { get; set; } = "Pseudonymize";

        /// <summary>
        /// When false, no element text is rewritten, not even for path rules; RemoveNode on whole
        /// elements still applies.
        /// </summary>
        public bool ProcessElementText { get; set; } = true;
        /// <summary>
        /// When false, attributes are left untouched, including those selected by path rules, and
        /// RemoveNode on them is skipped too.
        /// </summary>
        public bool ProcessAttributes { get; set; } = true;
        /// <summary>Regole predefinite per i nomi degli elementi (CF, ragione sociale, indirizzo, ...).</summary>
        public bool EnableBuiltInNameRules { get; set; } = true;
        /// <summary>Riconosce CF/PIVA/IBAN/GUID dentro testo libero anche quando non sono annotati.</summary>
        public bool EnableContentDetection { get; set; } = true;
        /// <summary>
        /// This takes effect only while PreserveComments is true, EnableContentDetection is on and
        /// at least one detector is active.
        /// </summary>
        public bool ScanComments { get; set; } = true;
        /// <summary>
        /// Conserva i commenti (passandoli al rilevatore se ScanComments è attivo);
        /// con false vengono rimossi dal documento.
        /// </summary>
        public bool PreserveComments { get; set; } = true;

        /// <summary>Permette di scrivere percorsi senza prefisso namespace: '/Root/Field' anche se il documento è '/ns:Root/ns:Field'.</summary>
        public bool IgnoreNamespacesInSimplePaths { get; set; } = true;

        /// <summary>I numeri JSON sono trattati come stringhe (telefono, codice fiscale...).</summary>
        public bool ProcessJsonNumbers { get; set; } = true;

        /// <summary>Confronta i nomi dei percorsi JSON in forma normalizzata: CodiceFiscale e codice_fiscale coincidono.</summary>
        public bool JsonPathNormalizeNames { get; set; } = true;

        /// <summary>Singolarizza i nomi degli array: prestazioni -> prestazione, anomalie -> anomalia.</summary>
        public bool JsonSingularizeArrayNames { get; set; } = true;

        // -------------------------------------------------------------- XML

        /// <summary>Mantiene indentazione e righe vuote del documento originale (solo XML).</summary>
        public bool PreserveWhitespace { get; set; } = true;

        /// <summary>
        /// Maps prefix to URI, with prefixes compared ordinally. These are the prefixes that XPath
        /// in IncludePaths and ExcludePaths may use.
        /// </summary>
        public Dictionary<string, string> Namespaces { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Rules are applied in list order, so a later rule selecting the same node replaces an
        /// earlier one.
        /// </summary>
        public List<PathRule> IncludePaths { get; set; } = new List<PathRule>();
        /// <summary>
        /// An excluded element skips its whole subtree and beats IncludePaths; an excluded
        /// attribute is left alone.
        /// </summary>
        public List<string> ExcludePaths { get; set; } = new List<string>();
        /// <summary>
        /// Nomi di nodi e attributi che appartengono allo schema (es. chiavi tecniche):
        /// non vengono anonimizzati per nome né per contenuto.
        /// </summary>
        public List<string> ExcludeNames { get; set; } = new List<string>();
        /// <summary>
        /// When false, a name match covers only the element's own text and attributes, not its
        /// children.
        /// </summary>
        public bool NameRulesIncludeDescendants { get; set; } = false;
        public List<NameRule> CustomNameRules { get; set; } = new List<NameRule>();

        public Dictionary<string, bool> ContentDetectors { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are category names compared case-insensitively. A value that is not a valid action
        /// falls back to the category's built-in default, then to DefaultAction.
        /// </summary>
        public Dictionary<string, string> ActionByCategory { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Variabile d'ambiente da cui leggere il salt: il segreto può stare fuori dal repository.
        /// </summary>
        public string SaltEnvironmentVariable { get; set; } = "XMLANON_SALT";

        // -------------------------------------------------------------- JSON (solo JSON)
        public bool? JsonWriteIndented { get; set; }

        /// <summary>
        /// Percorso del file di impostazioni caricato; non viene serializzato.
        /// </summary>
        [JsonIgnore]
        public string? SourceFile { get; set; }
    }
}

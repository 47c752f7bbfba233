using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using XmlAnonymizer.Cli;
using XmlAnonymizer.Configuration;
using XmlAnonymizer.Core;
using XmlAnonymizer.Strategies;

namespace XmlAnonymizer;

/// <summary>
/// Entry point: elabora un file XML o JSON oppure una cartella e anonimizza le
/// informazioni concordate usando le regole in <c>appsettings.json</c>,
/// adattandole ai campi di ciascun file.
/// </summary>
public static class Program
{
    // Usato solo se non ci sono né --salt, né la sezione Anonymization:Salt,
    // né la variabile d'ambiente: permette di funzionare out-of-the-box, ma i
    // risultati sono facilmente reidentificabili (chiunque conosca questo salt
    // può indovinare il valore originale per ipotesi). Per usi reali imposta
    // sempre un salt segreto e tienilo fuori dai file di configurazione di
    // quelli anonimizzati.
    private const string FallbackSalt = "xmlanon-default-salt-CHANGE-ME";

    /// <summary>Versione del tool, per <c>--version</c> e per la diagnostica.</summary>
    public static string Version => ToolInfo.Version;

    // Indentato e senza escape em dash per leggibilità; JavaScriptEncoder.
    // UnsafeRelaxedJsonEscaping è sicuro qui perché l'output non viene mai
    // incorporato in HTML, e serve a preservare caratteri come "—" (utili nei
    // path, es. "Descrizione — locale") invariati dall'input all'output.
    private static readonly JsonSerializerOptions ReportJson = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static int Main(string[] args)
    {
        var options = CliOptions.Parse(args, out var parseError);
        if (parseError is not null)
        {
            Console.Error.WriteLine($"Errore: {parseError}");
            Console.Error.WriteLine("Usa --help per l'elenco delle opzioni.");
            return 2;
        }

        if (options.ShowHelp)
        {
            Console.WriteLine(CliOptions.HelpText);
            return 0;
        }

        if (options.ShowVersion)
        {
            Console.WriteLine($"{ToolInfo.Name} {ToolInfo.Version}");
            return 0;
        }

        AnonymizerSettings settings;
        string? configPath;
        try
        {
            settings = SettingsLoader.Load(options.Config, out configPath);
            // The overrides run inside the try, so an invalid --default-action or --add-path exits
            // with 2 like a bad configuration file.
            ApplyCommandLineOverrides(settings, options);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Errore di configurazione: {ex.Message}");
            return 2;
        }

        if (options.ListRules)
        {
            RulePrinter.Print(settings, configPath);
            return 0;
        }

        // The salt is resolved after --list-rules has returned, so listing rules never prints the
        // salt warning. It is resolved before --self-test, so the self-test uses the same salt as
        // a real run.
        var salt = ResolveSalt(options, settings);

        if (options.SelfTest)
        {
            return SelfTest.Run(settings, salt) ? 0 : 1;
        }

        if (string.IsNullOrWhiteSpace(options.Input))
        {
            Console.Error.WriteLine("Errore: nessun file o cartella di input specificato.");
            Console.Error.WriteLine("Usa --help per l'elenco delle opzioni.");
            return 2;
        }

        List<(string Input, string Output)> jobs;
        try
        {
            jobs = BuildJobList(options);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Errore: {ex.Message}");
            return 2;
        }

        if (jobs.Count == 0)
        {
            Console.Error.WriteLine("Nessun file corrispondente ai criteri indicati.");
            return 2;
        }

        IAnonymizationEngine xmlEngine;
        IAnonymizationEngine jsonEngine;
        ValueTransformer transformer;
        try
        {
            transformer = new ValueTransformer(settings, salt);
            xmlEngine = new XmlAnonymizationEngine(settings, transformer) { Verbose = options.Verbose };
            jsonEngine = new JsonAnonymizationEngine(settings, transformer) { Verbose = options.Verbose };
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Errore di configurazione: {ex.Message}");
            return 2;
        }

        if (options.MappingPath is not null)
        {
            // The map must exist before any file is processed, because both engines share this
            // transformer. It stays null without --keep-mapping, so no original values are
            // collected.
            transformer.Mapping = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        var run = new RunReport { ConfigFile = configPath, DryRun = options.DryRun };
        if (configPath is null)
        {
            Console.Error.WriteLine("[avviso] nessun appsettings.json trovato: si usano solo le regole built-in.");
        }

        var failures = 0;
        foreach (var (input, output) in jobs)
        {
            // A failing file only increments failures and adds an error report. The remaining jobs
            // still run.
            var report = ProcessOne(input, output, options, xmlEngine, jsonEngine, ref failures);
            run.Add(report);
            PrintFileResult(report, input, output, options);
        }

        PrintSummary(run, options);

        if (options.ReportPath is not null)
        {
            try
            {
                // The folder comes from the full path, so a bare file name still resolves to the
                // current directory. The empty check covers paths that have no parent.
                var reportDir = Path.GetDirectoryName(Path.GetFullPath(options.ReportPath));
                if (!string.IsNullOrEmpty(reportDir))
                {
                    Directory.CreateDirectory(reportDir);
                }

                File.WriteAllText(options.ReportPath, JsonSerializer.Serialize(run, ReportJson));
                Console.WriteLine($"Report scritto in {options.ReportPath}");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Errore nella scrittura del report: {ex.Message}");
                // A failed report write makes the run exit with 1 even when every file succeeded.
                failures++;
            }
        }

        if (options.MappingPath is not null && transformer.Mapping is not null)
        {
            try
            {
                var mapDir = Path.GetDirectoryName(Path.GetFullPath(options.MappingPath));
                if (!string.IsNullOrEmpty(mapDir))
                {
                    Directory.CreateDirectory(mapDir);
                }

                File.WriteAllText(
                    options.MappingPath,
                    JsonSerializer.Serialize(transformer.Mapping, ReportJson));
                Console.WriteLine($"Mappa di re-identificazione scritta in {options.MappingPath}");
                // La mappa contiene per forza i valori originali (è lo scopo di
                // --keep-mapping): va trattata come un dato personale e mai
                // lasciata dove potrebbe finire insieme agli XML anonimizzati.
                Console.WriteLine("ATTENZIONE: questo file contiene i valori originali. Va conservato separatamente dai file anonimizzati e protetto come un dato personale.");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Errore nella scrittura della mappa: {ex.Message}");
                failures++;
            }
        }

        // 0 means every file and output was written. 1 means at least one file, the report or the
        // map failed. Usage and configuration errors return 2 earlier.
        return failures > 0 ? 1 : 0;
    }

    /// <summary>Elabora un singolo file: sceglie XML o JSON e gestisce --in-place e --dry-run.</summary>
    private static FileReport ProcessOne(
        string input, string output, CliOptions options,
        IAnonymizationEngine xmlEngine, IAnonymizationEngine jsonEngine, ref int failures)
    {
        try
        {
            var format = PayloadFormatDetector.Detect(input, options.Format);
            // Any format other than Json goes to the XML engine.
            var engine = format == PayloadFormat.Json ? jsonEngine : xmlEngine;

            // With --dry-run, --in-place takes the normal path with dryRun true, so nothing is
            // written.
            if (options.InPlace && !options.DryRun)
            {
                // Scrive prima su un file temporaneo e poi rimpiazza l'originale:
                // se il processo si interrompe a metà non resta un XML corrotto.
                var tempPath = Path.Combine(
                    Path.GetDirectoryName(Path.GetFullPath(input)) ?? ".",
                    Path.GetFileName(input) + ".xmlanon.tmp");

                var report = engine.ProcessFile(input, tempPath, dryRun: false);
                // The backup is copied after processing succeeds but before the replace, so ".bak"
                // always holds the pre-anonymization content. An existing ".bak" from an earlier
                // run is overwritten.
                if (options.Backup)
                {
                    File.Copy(input, input + ".bak", overwrite: true);
                }

                // The move with overwrite replaces the original only after the engine has fully
                // written the temp file. If ProcessFile throws, the original is untouched and the
                // leftover ".xmlanon.tmp" is skipped by later folder scans.
                File.Move(tempPath, input, overwrite: true);
                // The engine only saw the temp path, so the report is pointed back at the real
                // file.
                report.OutputFile = input;
                return report;
            }

            return engine.ProcessFile(input, output, options.DryRun);
        }
        catch (Exception ex)
        {
            failures++;
            var errorReport = new FileReport { InputFile = input, Error = ex.Message, Skipped = true };
            Console.Error.WriteLine($"  [errore] {input}: {ex.Message}");
            return errorReport;
        }
    }

    private static void PrintFileResult(FileReport report, string input, string output, CliOptions options)
    {
        // Skipped files were already reported on stderr by ProcessOne.
        if (report.Skipped)
        {
            return;
        }

        var destination = options.DryRun ? "(dry-run)" : options.InPlace ? input : output;
        Console.WriteLine($"{input} -> {destination}   {report.ChangeCount} sostituzioni");
        if (!options.Verbose)
        {
            return;
        }

        foreach (var change in report.Changes)
        {
            var newValue = change.NewValue is null ? "(rimosso)" : change.NewValue;
            Console.WriteLine($"    {change.Path}  [{change.Category}/{change.Action}]  -> {newValue}   ({change.Source})");
        }
    }

    private static void PrintSummary(RunReport run, CliOptions options)
    {
        Console.WriteLine();
        Console.WriteLine($"File elaborati: {run.FilesProcessed}   sostituzioni totali: {run.TotalChanges}"
            + (options.DryRun ? "   [DRY-RUN: nessun file scritto]" : string.Empty));
        if (run.TotalsByCategory.Count == 0)
        {
            return;
        }

        Console.WriteLine("Per categoria:");
        // Categories are sorted by count, highest first, and ties by name, so the summary order is
        // stable.
        foreach (var kv in run.TotalsByCategory
            .OrderByDescending(k => k.Value)
            .ThenBy(k => k.Key, StringComparer.Ordinal))
        {
            Console.WriteLine($"  {kv.Key,-20} {kv.Value}");
        }
    }

    /// <summary>
    /// Normalizza <c>input</c>/<c>output</c> in una lista di coppie (input, output) da
    /// elaborare. Un <c>input</c> che punta a una cartella produce un job per ogni file
    /// corrispondente (mantenendo la struttura relativa sotto <c>output</c> quando richiesto).
    /// </summary>
    private static List<(string Input, string Output)> BuildJobList(CliOptions options)
    {
        var jobs = new List<(string, string)>();
        var input = options.Input!;

        if (Directory.Exists(input))
        {
            var searchOption = options.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var inputFull = Path.GetFullPath(input);
            var pattern = options.Pattern ?? "*";
            // Con glob/estensione esplicitata si prende ogni corrispondenza; senza,
            // qualsiasi file che sembra XML o JSON, non importa l'estensione.
            var autoDetect = options.Pattern is null;
            // Sorting with an ordinal comparer gives the same job order on every platform, since
            // EnumerateFiles does not guarantee any order.
            foreach (var file in Directory.EnumerateFiles(inputFull, pattern, searchOption)
                         .OrderBy(f => f, StringComparer.Ordinal))
            {
                // I temporanei di --in-place non sono file da elaborare.
                if (file.EndsWith(".xmlanon.tmp", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The extension filter applies only without --pattern. An explicit pattern takes
                // every match, whatever its extension.
                if (autoDetect
                    && !PayloadFormatDetector.IsKnownExtension(file, options.Format))
                {
                    continue;
                }

                string outFile;
                if (options.InPlace)
                {
                    outFile = file;
                }
                else if (!string.IsNullOrWhiteSpace(options.Output))
                {
                    // The path relative to the input folder recreates the source tree under the
                    // output folder. For example, in/x/a.xml becomes out/x/a.xml.
                    var relative = Path.GetRelativePath(inputFull, file);
                    outFile = Path.Combine(Path.GetFullPath(options.Output), relative);
                }
                else
                {
                    outFile = DefaultOutputName(file);
                }

                jobs.Add((file, outFile));
            }

            return jobs;
        }

        if (!File.Exists(input))
        {
            throw new FileNotFoundException($"Input non trovato: {input}");
        }

        // For a single file, an output that is an existing folder receives the input's file name.
        // Any other output value is used as the file path.
        var singleOutput = options.InPlace
            ? input
            : !string.IsNullOrWhiteSpace(options.Output)
                ? Directory.Exists(options.Output)
                    ? Path.Combine(options.Output, Path.GetFileName(input))
                    : options.Output
                : DefaultOutputName(input);

        jobs.Add((input, singleOutput));
        return jobs;
    }

    /// <summary>&lt;cartella&gt;/&lt;nome&gt;.anon&lt;estensione&gt; accanto all'input.</summary>
    private static string DefaultOutputName(string path)
    {
        // For example, "/d/a.xml" becomes "/d/a.anon.xml", and a file with no extension gets just
        // ".anon" appended.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        return Path.Combine(dir, $"{name}.anon{ext}");
    }

    /// <summary>
    /// Applica le opzioni di riga di comando che influiscono sulle impostazioni caricate
    /// da JSON: l'azione di default e i percorsi aggiuntivi da anonimizzare.
    /// </summary>
    private static void ApplyCommandLineOverrides(AnonymizerSettings settings, CliOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.DefaultAction))
        {
            // The action is validated before it is assigned, so settings never hold an unknown
            // default action.
            if (!CategoryInfo.TryParseAction(options.DefaultAction, out _))
            {
                throw new InvalidOperationException($"Azione non valida: '{options.DefaultAction}'.");
            }

            settings.DefaultAction = options.DefaultAction;
        }

        foreach (var extraPath in options.ExtraPaths)
        {
            settings.IncludePaths.Add(ParseExtraPath(extraPath));
        }
    }

    /// <summary>
    /// Formati: <c>Percorso</c>, oppure <c>Percorso=Categoria</c>, oppure
    /// <c>Percorso=Categoria:Azione</c>.
    /// </summary>
    internal static PathRule ParseExtraPath(string raw)
    {
        var trimmed = raw.Trim();
        var rule = new PathRule { Path = trimmed };

        // LastIndexOf lets the path itself contain '='. For example, "a=b=C:D" gives path "a=b",
        // category "C" and action "D". When there is no '=' or it is the first character, the
        // whole trimmed string is the path.
        var eq = trimmed.LastIndexOf('=');
        if (eq <= 0)
        {
            return rule;
        }

        rule.Path = trimmed[..eq].Trim();
        var rest = trimmed[(eq + 1)..].Trim();
        // The limit of 2 keeps any further ':' inside the action. "P=:D" sets only the action and
        // "P=C" sets only the category.
        var parts = rest.Split(':', 2, StringSplitOptions.TrimEntries);

        if (parts.Length > 0 && parts[0].Length > 0)
        {
            if (!CategoryInfo.TryParse(parts[0], out _))
            {
                throw new InvalidOperationException($"--add-path '{raw}': categoria sconosciuta '{parts[0]}'.");
            }

            rule.Category = parts[0];
        }

        if (parts.Length == 2 && parts[1].Length > 0)
        {
            if (!CategoryInfo.TryParseAction(parts[1], out _))
            {
                throw new InvalidOperationException($"--add-path '{raw}': azione sconosciuta '{parts[1]}'.");
            }

            rule.Action = parts[1];
        }

        return rule;
    }

    /// <summary>
    /// Priorità: --salt &gt; Anonymization:Salt in settings &gt; variabile d'ambiente
    /// &gt; fallback (con avviso, perché riduce molto la forza della pseudonimizzazione).
    /// </summary>
    private static string ResolveSalt(CliOptions options, AnonymizerSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(options.Salt))
        {
            return options.Salt!;
        }

        if (!string.IsNullOrWhiteSpace(settings.Salt))
        {
            return settings.Salt!;
        }

        // XMLANON_SALT is used only when the settings do not name another variable.
        var envVar = string.IsNullOrWhiteSpace(settings.SaltEnvironmentVariable)
            ? "XMLANON_SALT"
            : settings.SaltEnvironmentVariable!;
        var fromEnv = Environment.GetEnvironmentVariable(envVar);
        if (!string.IsNullOrWhiteSpace(fromEnv))
        {
            return fromEnv;
        }

        Console.Error.WriteLine(
            $"[avviso] nessun salt configurato (--salt, Anonymization:Salt o {envVar}): "
            + "si usa un valore di default noto. I risultati restano deterministici ma sono "
            + "esposti ad attacchi a dizionario: imposta un salt segreto negli usi reali.");
        return FallbackSalt;
    }
}

using XmlAnonymizer.Core;

namespace XmlAnonymizer.Cli;

/// <summary>
/// Opzioni della riga di comando. La validazione di azioni, categorie e percorsi resta in
/// <see cref="Program"/>: qui si riconoscono solo le opzioni e i loro valori.
/// </summary>
public sealed class CliOptions
{
    public string? Input { get; private set; }
    public string? Output { get; private set; }
    public string? Config { get; private set; }
    public string? Salt { get; private set; }
    public string? Pattern { get; private set; }
    public string? DefaultAction { get; private set; }
    public string? ReportPath { get; private set; }
    public string? MappingPath { get; private set; }
    public PayloadFormat Format { get; private set; } = PayloadFormat.Auto;

    /// <summary>I valori di <c>--add-path</c>, nell'ordine in cui compaiono.</summary>
    public List<string> ExtraPaths { get; } = new();

    public bool ShowHelp { get; private set; }
    public bool ShowVersion { get; private set; }
    public bool ListRules { get; private set; }
    public bool SelfTest { get; private set; }
    public bool DryRun { get; private set; }
    public bool Verbose { get; private set; }
    public bool InPlace { get; private set; }
    public bool Backup { get; private set; }
    public bool Recursive { get; private set; }

    public static string HelpText =>
        $"""
        {ToolInfo.Name} {ToolInfo.Version} - anonimizza file XML e JSON

        Uso: xmlanon <file|cartella> [opzioni]

        Opzioni:
          -o, --output <percorso>      file o cartella di destinazione (default: <nome>.anon.<ext> accanto all'input)
          --config <file>              file di impostazioni (default: appsettings.json nella cartella corrente o del programma)
          --salt <valore>              salt segreto della pseudonimizzazione
          --format auto|xml|json       forza il formato dei file (default: auto)
          --recursive                  elabora anche le sottocartelle
          --pattern <glob>             elabora ogni file della cartella che corrisponde al glob
          --in-place                   sostituisce i file di input
          --backup                     con --in-place conserva l'originale in <file>.bak
          --dry-run                    mostra cosa cambierebbe senza scrivere nulla
          --report <file>              scrive il report di audit in JSON
          --keep-mapping <file>        scrive la mappa di re-identificazione (contiene i valori originali)
          --default-action <azione>    azione di default: Pseudonymize, Hash, Redact, Mask, PartialMask, Keep, RemoveNode
          --add-path <Percorso[=Categoria[:Azione]]>
                                       aggiunge una regola per percorso (ripetibile)
          --list-rules                 elenca le regole in vigore
          --self-test                  esegue l'autotest integrato
          --verbose                    elenca ogni sostituzione
          -h, --help                   mostra questo aiuto
          --version                    mostra la versione

        Variabili d'ambiente:
          XMLANON_SALT                 salt usato se mancano --salt e Anonymization:Salt

        Codici di uscita:
          0  tutti i file sono stati scritti
          1  un file, il report o la mappa non sono stati scritti
          2  errore di utilizzo o di configurazione
        """;

    /// <summary>Opzioni seguite da un valore.</summary>
    private static readonly HashSet<string> ValueOptions =
    [
        "-o", "--output", "--config", "--salt", "--format", "--pattern", "--report", "--keep-mapping",
        "--default-action", "--add-path"
    ];

    /// <summary>
    /// Legge gli argomenti; su una riga di comando non valida <paramref name="error"/> contiene il
    /// messaggio da mostrare.
    /// </summary>
    public static CliOptions Parse(string[] args, out string? error)
    {
        var options = new CliOptions();
        error = null;

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            var value = string.Empty;
            if (ValueOptions.Contains(arg))
            {
                if (i + 1 >= args.Length)
                {
                    error = $"l'opzione {arg} richiede un valore.";
                    return options;
                }

                value = args[++i];
            }

            switch (arg)
            {
                case "-o" or "--output": options.Output = value; break;
                case "--config": options.Config = value; break;
                case "--salt": options.Salt = value; break;
                case "--pattern": options.Pattern = value; break;
                case "--report": options.ReportPath = value; break;
                case "--keep-mapping": options.MappingPath = value; break;
                case "--default-action": options.DefaultAction = value; break;
                case "--add-path": options.ExtraPaths.Add(value); break;
                case "--format":
                    PayloadFormat? format = value.ToLowerInvariant() switch
                    {
                        "auto" => PayloadFormat.Auto,
                        "xml" => PayloadFormat.Xml,
                        "json" => PayloadFormat.Json,
                        _ => null
                    };
                    if (format is null)
                    {
                        error = $"formato non valido: '{value}' (ammessi: auto, xml, json).";
                        return options;
                    }

                    options.Format = format.Value;
                    break;
                case "--recursive": options.Recursive = true; break;
                case "--in-place": options.InPlace = true; break;
                case "--backup": options.Backup = true; break;
                case "--dry-run": options.DryRun = true; break;
                case "--list-rules": options.ListRules = true; break;
                case "--self-test" or "--selftest": options.SelfTest = true; break;
                case "--verbose": options.Verbose = true; break;
                case "-h" or "--help": options.ShowHelp = true; break;
                case "--version": options.ShowVersion = true; break;
                default:
                    if (arg.StartsWith('-'))
                    {
                        error = $"opzione sconosciuta: '{arg}'.";
                        return options;
                    }

                    if (options.Input is not null)
                    {
                        error = $"è ammesso un solo input: '{options.Input}' e '{arg}'.";
                        return options;
                    }

                    options.Input = arg;
                    break;
            }
        }

        return options;
    }
}

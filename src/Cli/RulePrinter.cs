using XmlAnonymizer.Configuration;

namespace XmlAnonymizer.Cli;

/// <summary>Stampa le regole in vigore per <c>--list-rules</c>. Il salt non viene mai mostrato.</summary>
public static class RulePrinter
{
    public static void Print(AnonymizerSettings settings, string? configPath)
    {
        Console.WriteLine(configPath is null
            ? "Configurazione: nessun appsettings.json trovato, si applicano solo le regole built-in."
            : $"Configurazione: {configPath}");
        Console.WriteLine($"Azione di default: {settings.DefaultAction}");

        Section("Azioni per categoria (ActionByCategory)",
            settings.ActionByCategory.Select(kv => $"{kv.Key} = {kv.Value}"));
        Section("Regole per percorso (IncludePaths)", settings.IncludePaths.Select(rule =>
            $"{rule.Path}  categoria={rule.Category ?? "(FreeText)"}  azione={rule.Action ?? "(default)"}"
            + $"  discendenti={rule.IncludeDescendants}" + (rule.Note is null ? string.Empty : $"  nota={rule.Note}")));
        Section("Percorsi esclusi (ExcludePaths)", settings.ExcludePaths);
        Section("Nomi esclusi (ExcludeNames)", settings.ExcludeNames);
        Section("Regole per nome personalizzate (CustomNameRules)", settings.CustomNameRules.Select(Describe));
        Section("Regole per nome built-in", settings.EnableBuiltInNameRules
            ? BuiltInNameRules.All.Select(Describe)
            : ["(disattivate: EnableBuiltInNameRules = false)"]);

        Console.WriteLine($"Rilevamento nel contenuto (EnableContentDetection): {settings.EnableContentDetection}");
        Section("Rilevatori configurati (ContentDetectors)",
            settings.ContentDetectors.Select(kv => $"{kv.Key} = {kv.Value}"));
    }

    private static string Describe(NameRule rule)
        => $"{rule.Category}: {string.Join(", ", rule.Names)}"
           + (rule.Patterns.Count == 0 ? string.Empty : $"  pattern: {string.Join(", ", rule.Patterns)}");

    private static void Section(string title, IEnumerable<string> lines)
    {
        Console.WriteLine($"{title}:");
        var any = false;
        foreach (var line in lines)
        {
            Console.WriteLine($"  {line}");
            any = true;
        }

        if (!any)
        {
            Console.WriteLine("  (vuoto)");
        }
    }
}

using System.Reflection;

namespace XmlAnonymizer.Core;

/// <summary>
/// Metadati dell'applicazione, tenuti sincronizzati con le relative proprietà nel csproj (fonte unica).
/// </summary>
public static class ToolInfo
{
    public static string Name { get; } = typeof(ToolInfo).Assembly.GetName().Name ?? "xmlanon";
    public static string Version { get; } = ResolveVersion();
    /// <summary>
    /// Author and Website come from AssemblyMetadata. The key match ignores case, and a missing key
    /// gives an empty string.
    /// </summary>
    public static string Author { get; } = Metadata("Author");
    public static string Website { get; } = Metadata("Website");
    public static string Company { get; } = typeof(ToolInfo).Assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? string.Empty;
    public static string Copyright { get; } = typeof(ToolInfo).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;

    private static string Metadata(string key)
        => typeof(ToolInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase))?.Value
            ?? string.Empty;

    // "X.Y.Z" per leggibilità, senza il suffisso di commit (es. "1.9.20",
    // non "1.9.20+c066074..."), confrontabile col tag Git. .NET deriva
    // InformationalVersion dal AssemblyVersion (o dal Version del csproj):
    // se quest'ultimo porta un suffisso ("1.9.20-beta1"), anche
    // InformationalVersion lo ha e verrà mostrato come tale.
    private static string ResolveVersion()
    {
        var asm = typeof(ToolInfo).Assembly;
        var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plusIndex = informational.IndexOf('+');
            // Example: "1.9.20+c066074" gives "1.9.20". A value like "+abc" leaves an empty core
            // and falls through to the assembly version.
            var core = (plusIndex < 0 ? informational : informational[..plusIndex]).Trim();
            if (core.Length > 0)
                return core;
        }

        return asm.GetName().Version?.ToString() ?? "0.0.0";
    }
}

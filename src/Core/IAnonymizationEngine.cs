namespace XmlAnonymizer.Core;

/// <summary>Motore che anonimizza un file di un formato (XML o JSON).</summary>
public interface IAnonymizationEngine
{
    /// <summary>Legge, anonimizza e, se <paramref name="dryRun"/> è false, scrive il file.</summary>
    FileReport ProcessFile(string inputPath, string outputPath, bool dryRun);
}

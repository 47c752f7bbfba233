/*
 * Keeps the audit trail of a run: each ChangeEntry is added to a FileReport, which also counts
 * changes per category, and each finished FileReport is then added to the RunReport, which adds
 * those counts into run-wide totals. RunReport.Add copies the per-category counts at the moment of
 * the call, so a file's changes must all be recorded before the file is added.
 */
using System.Text.Json.Serialization;
using XmlAnonymizer.Configuration;

namespace XmlAnonymizer.Core;

/// <summary>Audit record of a single replacement performed in a file.</summary>
public sealed class ChangeEntry
{
    public string Path { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string OriginalFingerprint { get; set; } = string.Empty;
    public string? NewValue { get; set; }
}

/// <summary>Audit record of one processed file.</summary>
public sealed class FileReport
{
    public string InputFile { get; set; } = string.Empty;
    public string? OutputFile { get; set; }
    public bool Skipped { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Keys use ordinal comparison, so categories differing only in letter case are counted
    /// separately.
    /// </summary>
    public Dictionary<string, int> ByCategory { get; } = new(StringComparer.Ordinal);
    public List<ChangeEntry> Changes { get; } = new();

    public int ChangeCount => Changes.Count;

    public void Add(ChangeEntry entry)
    {
        Changes.Add(entry);
        ByCategory[entry.Category] = ByCategory.TryGetValue(entry.Category, out var current) ? current + 1 : 1;
    }
}

/// <summary>Run-wide audit report.</summary>
public sealed class RunReport
{
    public string Tool { get; set; } = ToolInfo.Name;
    public string Version { get; set; } = ToolInfo.Version;
    public DateTimeOffset GeneratedAt { get; set; } = DateTimeOffset.Now;
    public string? ConfigFile { get; set; }
    public bool DryRun { get; set; }
    public Dictionary<string, int> TotalsByCategory { get; } = new(StringComparer.Ordinal);
    public List<FileReport> Files { get; } = new();

    public int FilesProcessed => Files.Count;
    /// <summary>
    /// Summed on every read, so unlike TotalsByCategory it also reflects changes added to a file
    /// after that file was added here.
    /// </summary>
    public int TotalChanges => Files.Sum(f => f.ChangeCount);

    public void Add(FileReport file)
    {
        Files.Add(file);
        foreach (var (category, count) in file.ByCategory)
        {
            TotalsByCategory[category] = TotalsByCategory.TryGetValue(category, out var current) ? current + count : count;
        }
    }
}

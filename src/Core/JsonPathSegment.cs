namespace XmlAnonymizer.Core;

/// <summary>
/// Un segmento di path JSON: un nome di proprietà, eventualmente seguito da
/// un indice numerico di array. <c>righe[2]</c> → <c>Name = "righe"</c>,
/// <c>Index = 2</c>.
/// </summary>
public readonly record struct JsonPathSegment(string? Name, int? Index = null)
{
    /// <summary>
    /// A null Name renders as empty, so an index-only segment shows as "[3]".
    /// </summary>
    public override string ToString() => (Name ?? string.Empty) + (Index is { } i ? $"[{i}]" : string.Empty);
}

namespace XmlAnonymizer.Core;

public static class CategoryInfo
{
    /// <summary>Categorie speciali (contenuto mixed/structural/unknown): non hanno mai un'azione configurabile.</summary>
    public static bool IsSpecialCategory(SensitiveCategory category)
        => category is SensitiveCategory.MixedContent
            or SensitiveCategory.StructuralTableContent
            or SensitiveCategory.StructuralColumnContent
            or SensitiveCategory.StructuralRowContent
            or SensitiveCategory.StructuralTColContent
            or SensitiveCategory.StructuralGridContent
            or SensitiveCategory.StructuralGridBodyContent
            or SensitiveCategory.Unknown;

    /// <summary>Default "intrinseco" dell'app: Redact per Password, Health e le categorie speciali; le altre categorie non ne hanno.</summary>
    public static AnonymizationAction? BuiltInDefaultAction(SensitiveCategory category)
        => IsSpecialCategory(category) ? AnonymizationAction.Redact
         : category is SensitiveCategory.Password or SensitiveCategory.Health ? AnonymizationAction.Redact
         : null;

    /// <summary>
    /// Enum.TryParse also accepts numeric strings, including numbers not defined in the enum. On
    /// failure the out value is None, which path rules read as "no category given".
    /// </summary>
    public static bool TryParse(string? value, out SensitiveCategory category)
    {
        category = SensitiveCategory.None;
        return !string.IsNullOrWhiteSpace(value)
            && Enum.TryParse(value.Trim(), ignoreCase: true, out category);
    }

    public static bool TryParseAction(string? value, out AnonymizationAction action)
    {
        // Callers should read the out value only when the method returns true.
        action = AnonymizationAction.Pseudonymize;
        return !string.IsNullOrWhiteSpace(value)
            && Enum.TryParse(value.Trim(), ignoreCase: true, out action);
    }
}

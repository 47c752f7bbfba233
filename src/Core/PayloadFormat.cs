namespace XmlAnonymizer.Core;

/// <summary>Formato del file da elaborare; <see cref="Auto"/> lo deduce da estensione e contenuto.</summary>
public enum PayloadFormat
{
    Auto,
    Xml,
    Json,
}

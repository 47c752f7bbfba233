namespace XmlAnonymizer.Core;

/// <summary>
/// Trasformazione applicata a un valore sensibile. <see cref="Pseudonymize"/> è il valore di
/// default, usato quando l'azione configurata non è valida.
/// </summary>
public enum AnonymizationAction
{
    Pseudonymize,
    Hash,
    Redact,
    Mask,
    PartialMask,
    Keep,
    RemoveNode,
}

namespace XmlAnonymizer.Core;

/// <summary>
/// Categoria logica di un dato sensibile. <see cref="None"/> (valore 0) indica che nessuna
/// categoria è stata indicata; le categorie Mixed/Structural/Unknown sono quelle speciali di
/// <see cref="CategoryInfo.IsSpecialCategory"/>.
/// </summary>
public enum SensitiveCategory
{
    None,
    FreeText,
    Unknown,
    Password,
    GivenName,
    Surname,
    FullName,
    CompanyName,
    FiscalCode,
    VatNumber,
    Iban,
    CreditCard,
    Email,
    Phone,
    Username,
    Address,
    City,
    BirthPlace,
    PostalCode,
    Province,
    BirthDate,
    IpAddress,
    Salary,
    GeoCoordinates,
    NationalId,
    IdDocument,
    BankAccount,
    Health,
    MixedContent,
    StructuralTableContent,
    StructuralColumnContent,
    StructuralRowContent,
    StructuralTColContent,
    StructuralGridContent,
    StructuralGridBodyContent,
}

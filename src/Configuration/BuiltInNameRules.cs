namespace XmlAnonymizer.Configuration;

/// <summary>
/// Regole per nome predefinite, attive con <c>EnableBuiltInNameRules</c>. I nomi sono già nella
/// forma normalizzata di <c>NameMatcher</c>: minuscole e cifre, senza separatori.
/// </summary>
public static class BuiltInNameRules
{
    public static IReadOnlyList<NameRule> All { get; } =
    [
        Rule("FiscalCode", "codicefiscale", "cf", "fiscalcode", "taxcode"),
        Rule("VatNumber", "partitaiva", "piva", "vatnumber"),
        Rule("Iban", "iban"),
        Rule("CreditCard", "numerocarta", "cardnumber", "creditcard"),
        Rule("Email", "email", "mail", "pec"),
        Rule("Phone", "telefono", "cellulare", "phone", "mobile"),
        Rule("Surname", "cognome", "surname", "lastname"),
        Rule("GivenName", "nome", "firstname", "givenname"),
        Rule("FullName", "nominativo", "fullname"),
        Rule("CompanyName", "ragionesociale", "denominazione", "companyname"),
        Rule("Address", "indirizzo", "address"),
        Rule("City", "comune", "citta", "city"),
        Rule("BirthPlace", "luogonascita", "birthplace"),
        Rule("PostalCode", "cap", "postalcode", "zipcode"),
        Rule("Province", "provincia", "province"),
        Rule("BirthDate", "datanascita", "birthdate"),
        Rule("Username", "username"),
        Rule("Password", "password"),
        Rule("IpAddress", "ipaddress", "indirizzoip"),
        Rule("Salary", "stipendio", "retribuzione", "salary"),
        Rule("GeoCoordinates", "latitudine", "longitudine", "latitude", "longitude"),
        Rule("IdDocument", "numerodocumento", "passaporto"),
        Rule("NationalId", "tesserasanitaria", "nationalid"),
        Rule("BankAccount", "contocorrente", "bankaccount"),
        Rule("Health", "diagnosi", "patologia"),
    ];

    private static NameRule Rule(string category, params string[] names)
        => new() { Category = category, Names = names.ToList() };
}

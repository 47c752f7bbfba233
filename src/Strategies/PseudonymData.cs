/*
 * Holds fixed Italian reference data as static read-only arrays with no logic of their own:
 * surnames, given names split by sex, street types and names, company name parts and a table of
 * municipalities. Each array is a string[] or ComuneInfo[], so it satisfies IReadOnlyList<T> and
 * can go straight to DeterministicRng.Pick. None is empty, so Pick's empty-list exception cannot
 * come from them. When an entry is chosen through Pick, changing the order or count of an array
 * changes which entry the same seed yields.
 */
namespace XmlAnonymizer.Strategies;

/// <summary>
/// Dataset di valori plausibili italiani per gli offuscamenti verosimili.
/// Tutti i dati sono nomi propri pubblici.
/// </summary>
public sealed record ComuneInfo(string Name, string CadastralCode, string PostalCode, string Province);

public static class PseudonymData
{
    /// <summary>
    /// Any entry can feed ItalianCodes.SurnameCode, which keeps consonants first, then vowels. For
    /// example, "Rossi" gives consonants R, S, S and so the code "RSS".
    /// </summary>
    public static readonly string[] Surnames =
    [
        "Rossi", "Russo", "Ferrari", "Esposito", "Bianchi", "Romano", "Colombo", "Ricci",
        "Marino", "Greco", "Bruno", "Gallo", "Conti", "Costa", "Giordano", "Mancini",
        "Rizzo", "Lombardi", "Moretti", "Barbieri", "Fontana", "Santoro", "Mariani",
        "Rinaldi", "Caruso", "Ferrara", "Galli", "Martini", "Leone", "Longo", "Gentile",
        "Martinelli", "Vitale", "Lombardo", "Serra", "Coppola", "Marchetti", "Parisi",
        "Villa", "Conte", "Ferretti", "Testa", "Pellegrini", "Palumbo", "Sanna", "Farina",
        "Rizzi", "Monti",
    ];

    /// <summary>
    /// Kept apart from FemaleNames so a chosen name can agree with the female flag of
    /// BuildFiscalCode, which adds 40 to the birth day. GivenNameCode("Francesco") finds six
    /// consonants F, R, N, C, S, C and takes the 1st, 3rd and 4th, giving "FNC".
    /// </summary>
    public static readonly string[] MaleNames =
    [
        "Marco", "Luca", "Andrea", "Francesco", "Alessandro", "Matteo", "Davide", "Simone",
        "Federico", "Stefano", "Giuseppe", "Antonio", "Giovanni", "Roberto", "Paolo",
        "Lorenzo", "Riccardo", "Emanuele", "Gabriele", "Michele", "Fabio", "Daniele",
        "Claudio", "Vincenzo", "Salvatore", "Enrico", "Filippo", "Tommaso", "Alberto", "Pietro",
    ];

    public static readonly string[] FemaleNames =
    [
        "Giulia", "Chiara", "Francesca", "Sara", "Martina", "Elena", "Alessia", "Valentina",
        "Federica", "Silvia", "Laura", "Anna", "Maria", "Roberta", "Cristina", "Ilaria",
        "Marta", "Beatrice", "Alice", "Serena", "Paola", "Giorgia", "Michela", "Simona",
        "Daniela", "Elisa", "Camilla", "Arianna", "Claudia", "Veronica",
    ];

    public static readonly string[] StreetTypes = ["Via", "Viale", "Corso", "Piazza", "Largo", "Vicolo"];

    public static readonly string[] StreetNames =
    [
        "Garibaldi", "Mazzini", "Cavour", "Dante Alighieri", "Giuseppe Verdi", "Alessandro Manzoni",
        "Giacomo Leopardi", "Guglielmo Marconi", "Alessandro Volta", "Galileo Galilei", "Cristoforo Colombo",
        "Vittorio Veneto", "XX Settembre", "IV Novembre", "della Repubblica", "dei Mille", "delle Rose",
        "dei Tigli", "San Martino", "Santa Chiara", "del Corso", "Antonio Gramsci", "Aldo Moro",
        "Giovanni Falcone", "Piave",
    ];

    public static readonly string[] CompanySuffixes =
        ["S.r.l.", "S.p.A.", "S.n.c.", "S.a.s.", "S.r.l.s.", "& C. S.r.l."];

    public static readonly string[] CompanyQualifiers =
        ["Servizi", "Logistica", "Impianti", "Costruzioni", "Consulting", "Industriale", "Trading", "Tecnologie", "Group", "Sistemi"];

    /// <summary>
    /// CadastralCode holds an uppercase letter plus three digits, so every character passes
    /// OddValue/EvenValue when BuildFiscalCode computes the check character. PostalCode is a string
    /// so leading zeros survive: "00100" as an integer would become 100.
    /// </summary>
    public static readonly ComuneInfo[] Comuni =
    [
        new("Roma", "H501", "00100", "RM"),
        new("Milano", "F205", "20100", "MI"),
        new("Torino", "L219", "10100", "TO"),
        new("Napoli", "F839", "80100", "NA"),
        new("Bologna", "A944", "40100", "BO"),
        new("Firenze", "D612", "50100", "FI"),
        new("Genova", "D969", "16100", "GE"),
        new("Palermo", "G273", "90100", "PA"),
        new("Bari", "A662", "70100", "BA"),
        new("Venezia", "L736", "30100", "VE"),
        new("Verona", "L781", "37100", "VR"),
        new("Padova", "G224", "35100", "PD"),
        new("Trieste", "L424", "34100", "TS"),
        new("Brescia", "B157", "25100", "BS"),
        new("Parma", "G337", "43100", "PR"),
        new("Modena", "F257", "41100", "MO"),
        new("Perugia", "G478", "06100", "PG"),
        new("Cagliari", "B354", "09100", "CA"),
        new("Catania", "C351", "95100", "CT"),
        new("Bergamo", "A794", "24100", "BG"),
        new("Ancona", "A271", "60100", "AN"),
        new("Pescara", "G482", "65100", "PE"),
        new("Salerno", "H703", "84100", "SA"),
        new("Livorno", "E625", "57100", "LI"),
        new("Lecce", "E506", "73100", "LE"),
        new("Udine", "L483", "33100", "UD"),
        new("Vicenza", "L840", "36100", "VI"),
        new("Ferrara", "D548", "44100", "FE"),
    ];
}

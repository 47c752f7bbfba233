using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XmlAnonymizer.Tests;

/// <summary>
/// Runs <see cref="Program.Main"/> with captured console output in a fresh temporary folder. The
/// tests share the console, the current folder and XMLANON_SALT, so they run one at a time.
/// </summary>
public abstract class CliTestBase : IDisposable
{
    private readonly string _originalDirectory = Directory.GetCurrentDirectory();

    protected CliTestBase()
    {
        Dir = Directory.CreateTempSubdirectory("xmlanon-tests-").FullName;
        Environment.SetEnvironmentVariable("XMLANON_SALT", "sale-di-prova");
    }

    protected string Dir { get; }

    protected string PathOf(string name) => Path.Combine(Dir, name);

    protected string Write(string name, string content)
    {
        var path = PathOf(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    protected static (int Code, string Out, string Err) Run(params string[] args)
    {
        var (stdout, stderr) = (Console.Out, Console.Error);
        var (capturedOut, capturedErr) = (new StringWriter(), new StringWriter());
        Console.SetOut(capturedOut);
        Console.SetError(capturedErr);
        try
        {
            return (Program.Main(args), capturedOut.ToString(), capturedErr.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_originalDirectory);
        Environment.SetEnvironmentVariable("XMLANON_SALT", null);
        Directory.Delete(Dir, recursive: true);
    }

    protected const string SampleXml =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Pratica>\r\n  <Cliente cf=\"RSSMRA80A01H501U\">\r\n"
        + "    <Cognome>Rossi</Cognome>\r\n    <Nome>Mario</Nome>\r\n    <PartitaIva>00743110157</PartitaIva>\r\n"
        + "    <Iban>IT60X0542811101000000123456</Iban>\r\n    <Indirizzo>Via Roma 1</Indirizzo>\r\n"
        + "    <Telefono>3331234567</Telefono>\r\n    <Diagnosi>diabete</Diagnosi>\r\n    <Stato>attivo</Stato>\r\n"
        + "  </Cliente>\r\n  <!-- richiamare al 3339876543 -->\r\n  <Note><![CDATA[CF MRTMTT25D09F205Z]]></Note>\r\n</Pratica>\r\n";

    protected const string SampleJson =
        "{\n  \"cliente\": {\n    \"cognome\": \"Rossi\",\n    \"nome\": \"Mario\",\n"
        + "    \"codice_fiscale\": \"RSSMRA80A01H501U\",\n    \"partitaIva\": \"00743110157\",\n"
        + "    \"indirizzo\": \"Via Roma 1\",\n    \"cellulari\": [\"3331234567\", \"3471234567\"],\n"
        + "    \"diagnosi\": \"asma\",\n    \"stato\": \"attivo\",\n    \"eta\": 45\n  }\n}\n";
}

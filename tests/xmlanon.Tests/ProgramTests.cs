using System.Text.Json.Nodes;
using System.Xml.Linq;
using XmlAnonymizer.Strategies;
using Xunit;

namespace XmlAnonymizer.Tests;

/// <summary>One test for each job of the command line, through <see cref="Program.Main"/>.</summary>
public sealed class ProgramTests : CliTestBase
{
    [Fact]
    public void HelpAndVersion()
    {
        var help = Run("--help");
        Assert.Equal(0, help.Code);
        Assert.Contains("xmlanon <file|cartella> [opzioni]", help.Out);
        Assert.Contains("--keep-mapping", help.Out);

        var version = Run("--version");
        Assert.Equal(0, version.Code);
        Assert.Matches(@"^xmlanon \d+\.\d+\.\d+", version.Out);
    }

    [Theory]
    [InlineData("--sconosciuta")]
    [InlineData("a.xml", "--format", "yaml")]
    [InlineData("a.xml", "--output")]
    [InlineData("a.xml", "b.xml")]
    [InlineData("--dry-run")]
    public void BadCommandLineExitsWithTwo(params string[] args)
    {
        var result = Run(args);
        Assert.Equal(2, result.Code);
        Assert.StartsWith("Errore", result.Err);
    }

    [Fact]
    public void AnonymizesXmlFileBesideItKeepingLayout()
    {
        var input = Write("pratica.xml", SampleXml);

        var result = Run(input);

        Assert.Equal(0, result.Code);
        var text = File.ReadAllText(PathOf("pratica.anon.xml"));
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Pratica>\r\n  <Cliente cf=\"", text);
        Assert.Equal(SampleXml.Split("\r\n").Length, text.Split("\r\n").Length);
        var document = XDocument.Parse(text);
        string Value(string name) => document.Descendants(name).Single().Value;
        Assert.NotEqual("Rossi", Value("Cognome"));
        Assert.NotEqual("Mario", Value("Nome"));
        Assert.NotEqual("Via Roma 1", Value("Indirizzo"));
        Assert.True(ItalianCodes.IsValidVatNumber(Value("PartitaIva")) && Value("PartitaIva") != "00743110157");
        Assert.True(ItalianCodes.IsValidIban(Value("Iban")) && Value("Iban") != "IT60X0542811101000000123456");
        Assert.NotEqual("3331234567", Value("Telefono"));
        Assert.Equal("[REDACTED:HEALTH]", Value("Diagnosi"));
        Assert.Equal("attivo", Value("Stato"));
        var cf = document.Descendants("Cliente").Single().Attribute("cf")!.Value;
        Assert.True(ItalianCodes.IsValidFiscalCode(cf) && cf != "RSSMRA80A01H501U");
        Assert.IsType<XCData>(document.Descendants("Note").Single().FirstNode);
        Assert.DoesNotContain("MRTMTT25D09F205Z", text);
        Assert.DoesNotContain("3339876543", text);
    }

    [Fact]
    public void AnonymizesJsonFileWithPathRulesKeepingFormat()
    {
        var json = "{\r\n  \"cliente\": {\r\n    \"cognome\": \"Rossi\",\r\n    \"cellulari\": [\"3331234567\", \"3471234567\"],\r\n"
            + "    \"telefono\": 3331234567,\r\n    \"diagnosi\": \"asma\",\r\n    \"eta\": 45,\r\n    \"promemoria\": \"richiamare al +393401234567 o allo 00393471234568\"\r\n  },\r\n"
            + "  \"righe\": [ { \"descrizione\": \"Canone\" }, { \"descrizione\": \"Intervento\" } ],\r\n"
            + "  \"temporaneo\": { \"chiave\": \"valore\" }\r\n}";
        var input = Write("dati.json", json);
        var output = PathOf("uscita/anonimo.json");

        var result = Run(input, "-o", output, "--add-path", "//righe[1]/descrizione=FreeText:Redact",
            "--add-path", "//temporaneo=:RemoveNode");

        Assert.Equal(0, result.Code);
        var text = File.ReadAllText(output);
        Assert.Contains("\r\n  \"cliente\": {\r\n    \"cognome\": ", text);
        Assert.False(text.EndsWith('\n'));
        var client = JsonNode.Parse(text)!["cliente"]!;
        Assert.NotEqual("Rossi", client["cognome"]!.GetValue<string>());
        Assert.All(client["cellulari"]!.AsArray(), phone => Assert.DoesNotContain(phone!.GetValue<string>(), json));
        Assert.Equal(System.Text.Json.JsonValueKind.Number, client["telefono"]!.GetValueKind());
        Assert.NotEqual(3331234567, client["telefono"]!.GetValue<long>());
        Assert.Equal("[REDACTED:HEALTH]", client["diagnosi"]!.GetValue<string>());
        Assert.Equal(45, client["eta"]!.GetValue<int>());
        Assert.DoesNotContain("3401234567", text);
        Assert.DoesNotContain("3471234568", text);
        var rows = JsonNode.Parse(text)!["righe"]!.AsArray();
        Assert.Equal("Canone", rows[0]!["descrizione"]!.GetValue<string>());
        Assert.Equal("[REDACTED:FREETEXT]", rows[1]!["descrizione"]!.GetValue<string>());
        Assert.DoesNotContain("temporaneo", text);

        var bare = Write("radice.json", "\"RSSMRA80A01H501U\"");
        Assert.Equal(0, Run(bare).Code);
        var value = JsonNode.Parse(File.ReadAllText(PathOf("radice.anon.json")))!.GetValue<string>();
        Assert.True(ItalianCodes.IsValidFiscalCode(value) && value != "RSSMRA80A01H501U");
    }

    [Fact]
    public void AnonymizesFolderRecreatingTreeAndFollowingPattern()
    {
        Write("in/a.xml", SampleXml);
        Write("in/sub/b.json", SampleJson);
        Write("in/c.txt", SampleJson);
        Write("in/leggimi.md", "Rossi");

        Assert.Equal(0, Run(PathOf("in"), "-o", PathOf("flat")).Code);
        Assert.Equal(["a.xml"], Directory.GetFiles(PathOf("flat"), "*", SearchOption.AllDirectories).Select(Path.GetFileName));

        Assert.Equal(0, Run(PathOf("in"), "-o", PathOf("tree"), "--recursive").Code);
        Assert.True(File.Exists(PathOf("tree/a.xml")));
        Assert.DoesNotContain("Rossi", File.ReadAllText(PathOf("tree/sub/b.json")));
        Assert.False(File.Exists(PathOf("tree/c.txt")) || File.Exists(PathOf("tree/leggimi.md")));

        Assert.Equal(0, Run(PathOf("in"), "--pattern", "*.txt", "--format", "json", "-o", PathOf("txt")).Code);
        Assert.Equal(["c.txt"], Directory.GetFiles(PathOf("txt")).Select(Path.GetFileName));
        Assert.DoesNotContain("Rossi", File.ReadAllText(PathOf("txt/c.txt")));
    }

    [Fact]
    public void InPlaceKeepsBackup()
    {
        var input = Write("pratica.xml", SampleXml);

        Assert.Equal(0, Run(input, "--in-place", "--backup").Code);

        Assert.Equal(SampleXml, File.ReadAllText(input + ".bak"));
        Assert.DoesNotContain("Rossi", File.ReadAllText(input));
        Assert.Equal(["pratica.xml", "pratica.xml.bak"], Directory.GetFiles(Dir).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void DryRunWritesNothing()
    {
        var input = Write("pratica.xml", SampleXml);

        var result = Run(input, "--dry-run", "--verbose");

        Assert.Equal(0, result.Code);
        Assert.Contains("DRY-RUN", result.Out);
        Assert.Contains("/Pratica/Cliente/Cognome  [Surname/Pseudonymize]", result.Out);
        Assert.Equal(["pratica.xml"], Directory.GetFiles(Dir).Select(Path.GetFileName));
        Assert.Equal(SampleXml, File.ReadAllText(input));
    }

    [Fact]
    public void ReportHoldsFingerprintsNotOriginals()
    {
        var input = Write("pratica.xml", SampleXml);

        Assert.Equal(0, Run(input, "--report", PathOf("report/run.json")).Code);

        var text = File.ReadAllText(PathOf("report/run.json"));
        var report = JsonNode.Parse(text)!;
        Assert.Equal(10, report["Files"]![0]!["Changes"]!.AsArray().Count);
        Assert.Equal(1, report["TotalsByCategory"]!["Health"]!.GetValue<int>());
        Assert.Matches("^[0-9a-f]{8}$", report["Files"]![0]!["Changes"]![0]!["OriginalFingerprint"]!.GetValue<string>());
        Assert.DoesNotContain("Rossi", text);
        Assert.DoesNotContain("RSSMRA80A01H501U", text);
    }

    [Fact]
    public void MappingListsOriginalsWithWarning()
    {
        var input = Write("pratica.xml", SampleXml);

        var result = Run(input, "--keep-mapping", PathOf("mappa.json"));

        Assert.Equal(0, result.Code);
        Assert.Contains("ATTENZIONE", result.Out);
        var map = JsonNode.Parse(File.ReadAllText(PathOf("mappa.json")))!;
        var anonymized = XDocument.Load(PathOf("pratica.anon.xml"));
        Assert.Equal(anonymized.Descendants("Cognome").Single().Value, map["Surname:Rossi"]!.GetValue<string>());
    }

    [Fact]
    public void ListsRulesWithoutSaltWarning()
    {
        Environment.SetEnvironmentVariable("XMLANON_SALT", null);
        var config = Write("regole.json",
            """{ "Anonymization": { "IncludePaths": [ { "Path": "//Stato", "Action": "Redact" } ], "ExcludeNames": [ "Cognome" ] } }""");

        var result = Run("--list-rules", "--config", config);

        Assert.Equal(0, result.Code);
        Assert.Equal(string.Empty, result.Err);
        Assert.Contains(config, result.Out);
        Assert.Contains("//Stato", result.Out);
        Assert.Contains("Cognome", result.Out);
        Assert.Contains("FiscalCode: codicefiscale, cf", result.Out);
    }

    [Fact]
    public void SelfTestPasses()
    {
        var result = Run("--self-test");

        Assert.Equal(0, result.Code);
        Assert.Contains(", 0 falliti.", result.Out);
        Assert.DoesNotContain("[FAIL]", result.Out);
    }
}

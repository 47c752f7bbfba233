using System.Xml.Linq;
using Xunit;

namespace XmlAnonymizer.Tests;

/// <summary>Configuration file, salt sources and the errors that exit with 2.</summary>
public sealed class ConfigurationTests : CliTestBase
{
    private const string Config = """
        {
          // commenti e virgole finali ammessi
          "Anonymization": {
            "IncludePaths": [ { "Path": "//Stato", "Action": "Redact" }, ],
            "ExcludeNames": [ "Cognome" ],
            "ActionByCategory": { "iban": "PartialMask" },
            "ContentDetectors": { "phone": false },
          },
        }
        """;

    [Fact]
    public void ConfigFileChangesOutputFromOptionAndCurrentFolder()
    {
        var input = Write("pratica.xml", SampleXml);
        Write("altrove/regole.json", Config);
        Write("appsettings.json", Config);

        Assert.Equal(0, Run(input, "--config", PathOf("altrove/regole.json"), "-o", PathOf("da-opzione.xml")).Code);
        Directory.SetCurrentDirectory(Dir);
        Assert.Equal(0, Run(input, "-o", PathOf("da-cartella.xml")).Code);

        foreach (var output in new[] { "da-opzione.xml", "da-cartella.xml" })
        {
            var text = File.ReadAllText(PathOf(output));
            var document = XDocument.Parse(text);
            Assert.Equal("[REDACTED:FREETEXT]", document.Descendants("Stato").Single().Value);
            Assert.Equal("Rossi", document.Descendants("Cognome").Single().Value);
            Assert.Equal("IT***********************56", document.Descendants("Iban").Single().Value);
            Assert.Contains("richiamare al 3339876543", text);
            Assert.NotEqual("Mario", document.Descendants("Nome").Single().Value);
        }
    }

    [Fact]
    public void PathRuleWithoutCategoryIsFreeText()
    {
        var input = Write("pratica.xml", SampleXml);

        Assert.Equal(0, Run(input, "--add-path", "//Stato").Code);

        var state = XDocument.Load(PathOf("pratica.anon.xml")).Descendants("Stato").Single().Value;
        Assert.StartsWith("ANON-", state);
    }

    [Fact]
    public void BadConfigurationExitsWithTwo()
    {
        var input = Write("pratica.xml", SampleXml);
        var malformed = Write("rotto.json", """{ "Anonymization": { "ExcludeNames": [ """);
        var badRegex = Write("regex.json", """{ "Anonymization": { "CustomNameRules": [ { "Category": "Email", "Patterns": [ "(" ] } ] } }""");

        string[][] cases =
        [
            ["--config", PathOf("manca.json")], ["--config", malformed], ["--config", badRegex],
            ["--default-action", "Cancella"], ["--add-path", "//Stato=Segreto"], ["--add-path", "//Stato=FreeText:Boh"],
        ];
        foreach (var args in cases)
        {
            var result = Run([input, .. args]);
            Assert.Equal(2, result.Code);
            Assert.StartsWith("Errore di configurazione", result.Err);
        }

        Assert.False(File.Exists(PathOf("pratica.anon.xml")));
    }

    [Fact]
    public void SaltFromOptionConfigOrEnvironmentGivesSameOutput()
    {
        var input = Write("pratica.xml", SampleXml);
        var config = Write("sale.json", """{ "Anonymization": { "Salt": "segreto" } }""");

        string Output(string name, params string[] args)
        {
            var result = Run([input, "-o", PathOf(name), .. args]);
            Assert.Equal(0, result.Code);
            Assert.DoesNotContain("nessun salt", result.Err);
            return File.ReadAllText(PathOf(name));
        }

        var fromOption = Output("opzione.xml", "--salt", "segreto");
        Assert.Equal(fromOption, Output("config.xml", "--config", config));
        Environment.SetEnvironmentVariable("XMLANON_SALT", "segreto");
        Assert.Equal(fromOption, Output("ambiente.xml"));

        Environment.SetEnvironmentVariable("XMLANON_SALT", null);
        var fallback = Run(input, "-o", PathOf("fallback.xml"));
        Assert.Contains("nessun salt configurato", fallback.Err);
        Assert.NotEqual(fromOption, File.ReadAllText(PathOf("fallback.xml")));
    }
}

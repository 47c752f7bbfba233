using Xunit;

namespace XmlAnonymizer.Tests;

/// <summary>A failing file, report or map makes the run exit with 1 without stopping the others.</summary>
public sealed class FailureTests : CliTestBase
{
    [Fact]
    public void BadFileFailsButOthersAreWritten()
    {
        Write("in/a.xml", "<Pratica><Cognome>Rossi</Cognome>");
        Write("in/b.xml", SampleXml);
        Write("in/c.dat", "solo testo");

        var folder = Run(PathOf("in"), "-o", PathOf("out"));
        var unknown = Run(PathOf("in/c.dat"));

        Assert.Equal(1, folder.Code);
        Assert.Contains("[errore]", folder.Err);
        Assert.True(File.Exists(PathOf("out/b.xml")));
        Assert.False(File.Exists(PathOf("out/a.xml")));
        Assert.Equal(1, unknown.Code);
        Assert.Contains("formato non riconosciuto", unknown.Err);
    }

    [Fact]
    public void UnwritableReportOrMapExitsWithOne()
    {
        var input = Write("pratica.xml", SampleXml);
        Directory.CreateDirectory(PathOf("cartella"));

        Assert.Equal(1, Run(input, "--report", PathOf("cartella")).Code);
        Assert.Equal(1, Run(input, "--keep-mapping", PathOf("cartella")).Code);
        Assert.True(File.Exists(PathOf("pratica.anon.xml")));
    }
}

/*
 * Tests that need no server: JSON form of the smart enums (job 20) and the parsing and repair rules
 * that the import and export jobs rest on.
 */
using Xunit;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CliFx.Infrastructure;
using Newtonsoft.Json;
using SOLVOTOR.CalvaVex.Environment.Management;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Parsing;
using SOLVOTOR.CalvaVex.Environment.Management.Export;
using SOLVOTOR.CalvaVex.Environment.Management.Helpers;
using Environment = SOLVOTOR.CalvaVex.Environment.Management.Environment;

namespace SOLVOTOR.Tests;

public class RulesTests
{
    /// <summary>
    /// A positional record, so Json.NET builds it through its constructor on deserialization.
    /// </summary>
    private sealed record Placement(Environment Environment, Region Region);

    [Fact]
    public void EnvironmentAndRegionSerializeByNameAndBack()
    {
        var json = JsonConvert.SerializeObject(new Placement(Environment.Sandbox, Region.UkSouth));

        Assert.Equal("{\"Environment\":\"Sandbox\",\"Region\":\"UkSouth\"}", json);
        var back = JsonConvert.DeserializeObject<Placement>(json)!;
        // Assert.Same shows that deserialization returns the existing instances rather than new
        // ones.
        Assert.Same(Environment.Sandbox, back.Environment);
        Assert.Same(Region.UkSouth, back.Region);
        // An unknown name throws rather than yielding null or a default.
        Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<Placement>("{\"Environment\":\"Nowhere\"}"));
    }

    [Fact]
    public void ResourceParserNormalizesPathsAndParsesDatesAndSizes()
    {
        // Backslashes become slashes and a leading slash is added.
        Assert.Equal("/a/b/c.xml", ResourceParser.ConvertPath(@"a\b\c.xml"));
        Assert.Equal("/a/b", ResourceParser.GetParentPath("/a/b/c.xml"));
        // A file at the top level has an empty parent, not "/".
        Assert.Equal(string.Empty, ResourceParser.GetParentPath("/c.xml"));
        // Counts path segments: a, b and c.xml give 3.
        Assert.Equal(3, ResourceParser.GetTreeDepth("/a/b/c.xml"));

        // An empty date gives DateTime.MinValue, while an unreadable date gives null.
        Assert.Equal(DateTime.MinValue, ResourceParser.ParseDate(""));
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), ResourceParser.ParseDate("2024-05-06 07:08:09")!.Value.ToUniversalTime());
        // DateTime equality compares ticks only, so this holds whatever Kind the parsed value has.
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), ResourceParser.ParseDate("2024-05-06T07:08:09"));
        Assert.Null(ResourceParser.ParseDate("06.05.2024"));

        // "1,5" is read with a comma decimal: 1.5 × 1024 × 1024 = 1572864. "10 kb" gives 10 × 1024
        // = 10240 with a lower-case unit, and a bare number counts as bytes.
        Assert.Equal(1572864, ResourceParser.ParseSize("1,5 MB"));
        Assert.Equal(10240, ResourceParser.ParseSize("10 kb"));
        Assert.Equal(512, ResourceParser.ParseSize("512"));
        // GB is not an accepted unit, and an empty size gives null.
        Assert.Null(ResourceParser.ParseSize("2 GB"));
        Assert.Null(ResourceParser.ParseSize(""));
    }

    [Fact]
    public void PostgresDatatypeParserConvertsByColumnType()
    {
        Assert.Equal(1234567890123L, PostgresDatatypeParser.Convert("1234567890123", "bigint"));
        // The thousands separator is accepted: "1,234" becomes 1234.
        Assert.Equal(1234, PostgresDatatypeParser.Convert("1,234", "integer"));
        Assert.Equal(1.5f, PostgresDatatypeParser.Convert("1.5", "real"));
        Assert.Equal(true, PostgresDatatypeParser.Convert("True", "boolean"));
        var id = Guid.NewGuid();
        Assert.Equal(id, PostgresDatatypeParser.Convert(id.ToString(), "uuid"));
        var utc = (DateTime)PostgresDatatypeParser.Convert("2024-05-06 07:08:09", "timestamp with time zone");
        // The value comes back with Kind Utc and the same hour, so no time-zone shift was applied.
        Assert.Equal((DateTimeKind.Utc, 7), (utc.Kind, utc.Hour));
        Assert.Equal("text stays", PostgresDatatypeParser.Convert("text stays", "character varying"));
        // An unparsable value throws rather than returning null.
        Assert.Throws<FormatException>(() => PostgresDatatypeParser.Convert("x", "integer"));
    }

    [Fact]
    public async Task DataXmlFixerRepairsOnlyBrokenDataXmlFiles()
    {
        var root = Directory.CreateTempSubdirectory("fixer-").FullName;
        try
        {
            var assets = Directory.CreateDirectory(Path.Combine(root, "Resources", "Assets")).FullName;
            var fonts = Directory.CreateDirectory(Path.Combine(root, "Resources", "Fonts")).FullName;
            // Three broken items: an absolute Windows path, a path with four backslashes in a row,
            // and a path with no file extension. The fixer cuts the first down to img\a.png,
            // collapses the second to img\b.png and drops the third.
            File.WriteAllText(Path.Combine(assets, "data.xml"),
                @"<Assets><items>" +
                @"<item name=""a.png"" relativePath=""C:\export\Resources\Assets\img\a.png"" />" +
                @"<item name=""b.png"" relativePath=""img\\\\b.png"" />" +
                @"<item name=""noextension"" relativePath=""img\noextension"" />" +
                @"</items></Assets>");
            // A valid file, which must come back unchanged, byte for byte.
            const string goodFonts = @"<Fonts><items><item name=""f"" relativePath=""f.ttf"" /></items></Fonts>";
            File.WriteAllText(Path.Combine(fonts, "data.xml"), goodFonts);
            // The fixer's console output goes into this writer so its messages can be checked.
            var output = new StringWriter();

            await new DataXmlFixer(new SystemConsole(output)).FixDataXmlFiles(root);

            var items = XDocument.Load(Path.Combine(assets, "data.xml")).Descendants("item").ToList();
            Assert.Equal(new[] { @"img\a.png", @"img\b.png" }, items.Select(i => i.Attribute("relativePath")!.Value));
            Assert.Equal(goodFonts, File.ReadAllText(Path.Combine(fonts, "data.xml")));
            Assert.Contains("Repaired " + Path.Combine(assets, "data.xml"), output.ToString());
            // A file that needs no repair is not mentioned in the output at all.
            Assert.DoesNotContain("Fonts", output.ToString());
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void GeneratedEnvironmentNamesHaveTheirForm()
    {
        // Fifty names, to check both their form and that they vary.
        var names = Enumerable.Range(0, 50).Select(_ => EnvironmentNameGenerator.GenerateRandomEnvironmentName()).ToList();

        Assert.All(names, name => Assert.Matches(new Regex("^cp-[a-z]{3}-[0-9]{3}$"), name));
        // More than one distinct name rules out a constant generator, while still allowing
        // repeats.
        Assert.True(names.Distinct().Count() > 1);
    }
}

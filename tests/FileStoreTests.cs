/*
 * Checks the shared FileStore instance as it writes and reads files in a temporary folder for each
 * test. It covers XML, plain or gzip, through paths, streams and byte arrays, as well as JSON, the
 * semicolon-separated portation text, password-protected zips and raw saves. Each test writes with
 * one FileStore call and reads back with another or with a plain reader, then compares values. The
 * failure cases expect a failed result or false, except for the Unsafe reader, which throws.
 */
using System.Text;
using System.Text.Json;
using Configuration.Generator.Shared.XmlModels;
using ICSharpCode.SharpZipLib.Zip;
using NORBETRA.Portation;
using NORBETRA.Portation.Serialization;

namespace Tests;

public sealed class FileStoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, so tests never see each other's files;
    /// Dispose deletes it along with everything in it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("filestore").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string PathOf(string name) => Path.Combine(_folder, name);

    /// <summary>
    /// A new object is built on each call, so a read-back object can be compared by value against a
    /// fresh one with Assert.Equivalent. Min is a decimal with a fraction, which shows that
    /// fractions survive the text round trip.
    /// </summary>
    private static DelayConfiguration Delay() => new DelayConfiguration
    {
        StartId = 10, Offset = 2, ParameterType = "uint16", Increment = 0.5, Min = 1.25m, Max = 99, Default = "5", Units = "ms"
    };

    [Fact]
    public void XmlModels_WriteAndReadBackThroughFileStore()
    {
        var threshold = new ThresholdConfiguration { StartId = 3, Offset = 1, ParameterType = "int8", Increment = 1, Min = -5, Max = 5, Default = "0", Units = "V" };

        Assert.True(FileStore.Instance.XmlSerialize(Delay(), PathOf("delay.xml")).IsSuccess);
        Assert.True(FileStore.Instance.XmlSerialize(threshold, PathOf("threshold.xml")).IsSuccess);

        var xml = File.ReadAllText(PathOf("delay.xml"));
        Assert.Contains("<DelayConfiguration", xml);
        // Min is written as an attribute that reads exactly 1.25.
        Assert.Contains("Min=\"1.25\"", xml);
        var delay = FileStore.Instance.XmlDeserialize<DelayConfiguration>(PathOf("delay.xml")).Value;
        Assert.Equivalent(Delay(), delay);
        Assert.Equivalent(threshold, FileStore.Instance.XmlDeserialize<ThresholdConfiguration>(PathOf("threshold.xml")).Value);
    }

    [Fact]
    public void Xml_PlainGzipStreamAndBytes()
    {
        Assert.True(FileStore.Instance.XmlSerialize(Delay(), PathOf("plain.xml")).IsSuccess);
        Assert.True(FileStore.Instance.XmlSerialize(Delay(), PathOf("packed.xml.gz"), gzip: true).IsSuccess);

        Assert.Equivalent(Delay(), FileStore.Instance.XmlDeserialize<DelayConfiguration>(PathOf("packed.xml.gz"), gzip: true).Value);
        // The stream overloads read the plain file. The first returns a result, and the Unsafe one
        // hands back the object itself and, as NonNumericMin_Fails shows, throws on bad input.
        using (var stream = File.OpenRead(PathOf("plain.xml")))
        {
            Assert.Equivalent(Delay(), FileStore.Instance.XmlDeserialize<DelayConfiguration>(stream).Value);
        }
        using (var stream = File.OpenRead(PathOf("plain.xml")))
        {
            Assert.Equivalent(Delay(), FileStore.Instance.XmlDeserializeUnsafe<DelayConfiguration>(stream));
        }
        // The byte-array overload reads gzip data: it gets the packed file here, and plain text
        // makes it return false in BrokenFiles_GiveFailureNotAThrow.
        Assert.True(FileStore.Instance.XmlDeserialize<DelayConfiguration>(File.ReadAllBytes(PathOf("packed.xml.gz")), out var fromBytes));
        Assert.Equivalent(Delay(), fromBytes);
    }

    [Fact]
    public void Json_WritesTheObject()
    {
        Assert.True(FileStore.Instance.JsonSerialize(Delay(), PathOf("delay.json")).IsSuccess);

        // Property names stay exactly as the C# names, StartId and Units, with no camel-casing.
        var json = JsonDocument.Parse(File.ReadAllText(PathOf("delay.json"))).RootElement;
        Assert.Equal(10, json.GetProperty("StartId").GetInt32());
        Assert.Equal("ms", json.GetProperty("Units").GetString());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Portation_WritesAndReadsBack(bool gzip)
    {
        var portation = new ConfigurationPortation { SpecId = 42 };
        portation.ConfigurationPortationItems.Add(new ConfigurationPortationItem(12, "abc"));
        portation.ConfigurationPortationItems.Add(new ConfigurationPortationItem(300, "7"));

        // Both rows write and read with the same gzip flag. The raw text is checked only when
        // uncompressed: SpecId first, then each tag:value, joined by ';' with no trailing
        // separator.
        Assert.True(FileStore.Instance.SemiColonSeparated(portation, PathOf("config.txt"), gzip).IsSuccess);
        var read = FileStore.Instance.SemiColonSeparatedDeserialize(PathOf("config.txt"), gzip).Value;

        if (!gzip)
        {
            Assert.Equal("SpecId:42;12:abc;300:7", File.ReadAllText(PathOf("config.txt")));
        }
        Assert.Equal(42, read.SpecId);
        // Items come back in write order, and tag 300 shows that tags above 255 survive.
        Assert.Equal(new[] { (12, "abc"), (300, "7") }, read.ConfigurationPortationItems.Select(i => (i.Tag, i.Value)));
    }

    [Fact]
    public void CompressFolder_KeepsSubFoldersBehindThePassword()
    {
        var source = Directory.CreateDirectory(PathOf("source")).FullName;
        File.WriteAllText(Path.Combine(source, "a.txt"), "first");
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "second");

        Assert.True(FileStore.Instance.CompressFolder(PathOf("out.zip"), "secret", source));

        using var zip = new ZipFile(PathOf("out.zip")) { Password = "secret" };
        var entries = zip.Cast<ZipEntry>().ToDictionary(e => e.Name);
        // Entry names are relative to the source folder and use '/' for the sub-folder, and no
        // folder gets an entry of its own, so there are exactly two keys.
        Assert.Equal(new[] { "a.txt", "sub/b.txt" }, entries.Keys.Order());
        Assert.True(entries["sub/b.txt"].IsCrypted);
        // Files in sub-folders are encrypted as well, with 256-bit AES, and they read back with
        // the same password.
        Assert.Equal(256, entries["sub/b.txt"].AESKeySize);
        using var reader = new StreamReader(zip.GetInputStream(entries["sub/b.txt"]));
        Assert.Equal("second", reader.ReadToEnd());
    }

    [Fact]
    public void Save_CreatesTheMissingFolder()
    {
        // The byte overload's result is not checked; the contents read below show that both calls
        // created their missing folders, two levels deep for the second.
        FileStore.Instance.Save(PathOf("new/bytes.bin"), new byte[] { 1, 2, 3 });
        Assert.True(FileStore.Instance.Save(PathOf("other/deeper/text.txt"), new StringBuilder("hello")));

        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(PathOf("new/bytes.bin")));
        Assert.Equal("hello", File.ReadAllText(PathOf("other/deeper/text.txt")));
    }

    [Fact]
    public void BrokenFiles_GiveFailureNotAThrow()
    {
        // The XML is cut off inside an attribute, so the reader fails part-way through.
        File.WriteAllText(PathOf("broken.xml"), "<DelayConfiguration StartId=");
        File.WriteAllText(PathOf("text.txt"), "SpecId:1");

        Assert.True(FileStore.Instance.XmlDeserialize<DelayConfiguration>(PathOf("broken.xml")).IsFailure);
        // Plain text read with gzip: true fails at decompression, for XML and for the portation
        // format alike.
        Assert.True(FileStore.Instance.XmlDeserialize<DelayConfiguration>(PathOf("text.txt"), gzip: true).IsFailure);
        Assert.True(FileStore.Instance.SemiColonSeparatedDeserialize(PathOf("text.txt"), gzip: true).IsFailure);
        Assert.False(FileStore.Instance.XmlDeserialize<DelayConfiguration>(Encoding.ASCII.GetBytes("not gzip"), out var none));
        Assert.Null(none);
        // A path with a NUL character cannot be created, and Save reports this with false.
        Assert.False(FileStore.Instance.Save(Path.Combine("/", "\0bad"), new StringBuilder("x")));
    }

    [Fact]
    public void NonNumericMin_Fails()
    {
        const string xml = "<DelayConfiguration StartId=\"1\" Min=\"low\" />";
        File.WriteAllText(PathOf("min.xml"), xml);

        Assert.True(FileStore.Instance.XmlDeserialize<DelayConfiguration>(PathOf("min.xml")).IsFailure);
        // The Unsafe reader throws instead; ThrowsAny also accepts exceptions derived from
        // InvalidOperationException.
        Assert.ThrowsAny<InvalidOperationException>(() =>
            FileStore.Instance.XmlDeserializeUnsafe<DelayConfiguration>(new MemoryStream(Encoding.ASCII.GetBytes(xml))));
    }

    [Fact]
    public void Deserializer_Rules()
    {
        // The lower-case key specid still sets SpecId. "12:a:b" gives value b, "Unknown:x" is
        // dropped because its tag is not a number, both tag-12 items are kept in order, and the
        // trailing ';' adds nothing.
        var read = ConfigPortationDeserializer.Deserialize(Encoding.ASCII.GetBytes("specid:9;12:a:b;Unknown:x;12:c;")).Value;
        Assert.Equal(9, read.SpecId);
        Assert.Equal(new[] { (12, "b"), (12, "c") }, read.ConfigurationPortationItems.Select(i => (i.Tag, i.Value)));

        // A SpecId that is not a number does not fail the read; SpecId comes back as 1.
        Assert.Equal(1, ConfigPortationDeserializer.Deserialize(Encoding.ASCII.GetBytes("SpecId:nine;5:x")).Value.SpecId);
    }
}

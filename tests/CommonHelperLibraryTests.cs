using System.IO;
using System.IO.Compression;
using System.Text;
using CommonHelperLibrary.Utils;
using Xunit;

public class CommonHelperLibraryTests
{
    [Fact]
    public void FileRoundTripAndMissingFile()
    {
        var file = new FileSystemUtils(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        Assert.Null(file.ReadToEnd());
        Assert.Null(file.ReadToEndWithPermission());
        Assert.False(file.Delete());
        Assert.True(file.WriteAllText("20240101120000"));
        Assert.Equal("20240101120000", file.ReadToEnd());
        Assert.True(file.Delete());
        Assert.False(file.FileInfo.Exists);
    }

    [Fact]
    public void Sha256OfFileIsUppercaseHex()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "abc");
        Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", CryptoUtils.HashWithSha256(path));
        File.Delete(path);
    }

    [Fact]
    public void DecryptReadsBackEncrypt()
    {
        string encrypted = CryptoUtils.EncryptString("{\"config\":1}");
        Assert.DoesNotContain("config", encrypted);
        Assert.Equal("{\"config\":1}", CryptoUtils.DecryptString(encrypted));
    }

    [Fact]
    public void GzipContentIsDecompressed()
    {
        var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionMode.Compress))
        {
            gzip.Write(Encoding.UTF8.GetBytes("catalog"), 0, 7);
        }
        string path = Path.GetTempFileName();
        ContentCompressionHelper.DecompressContentToFile(packed.ToArray(), path);
        Assert.Equal("catalog", File.ReadAllText(path));
        Assert.Equal("catalog", ContentCompressionHelper.DecompressContentToString(packed.ToArray(), Encoding.UTF8));
        File.Delete(path);
    }
}

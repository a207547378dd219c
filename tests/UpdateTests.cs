/*
 * Checks ClientRelease.Parse and UpdateFeed against a JSON feed built from one valid release.
 * Parsing must accept that feed and throw InvalidDataException when any single field is swapped.
 * VerifyAndCopy must refuse bodies of the wrong length or hash. Download must refuse installer
 * URLs with another scheme or host, before the target file is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

public sealed class UpdateTests
{
    private const string Sha = "88d4266fd4e6338d13b845fcf289579d209c897823b9217da3e161936f031589";

    private static string Feed(string field = null, object value = null)
    {
        var values = new Dictionary<string, object> {
            { "product", "ac2-unreal-windows-x64" }, { "version", "1.2.3" },
            { "installer", "https://dratevo.com/downloads/ac2/v1.2.3/AC2-Unreal-Setup-1.2.3.exe" },
            { "bytes", 4 }, { "sha256", Sha } };
        // Replacing one key leaves the other four valid, so each ParseRejectsEachRule case
        // isolates exactly one rule.
        if (field != null) values[field] = value;
        return new JavaScriptSerializer().Serialize(values);
    }

    [Fact]
    public void ParseAcceptsPublishedRelease()
    {
        ClientRelease release = ClientRelease.Parse(Feed());
        Assert.Equal(new Version(1, 2, 3), release.Version);
        Assert.Equal("https://dratevo.com/downloads/ac2/v1.2.3/AC2-Unreal-Setup-1.2.3.exe", release.Installer.ToString());
        // Bytes is 4, the length the four-character bodies in the VerifyAndCopy cases are measured
        // against.
        Assert.Equal(4, release.Bytes);
        Assert.Equal(Sha, release.Sha256);
    }

    [Theory]
    [InlineData("version", "1.2")]
    [InlineData("product", "ac2-unreal-macos")]
    [InlineData("installer", "https://dratevo.com/downloads/ac2/v1.2.4/AC2-Unreal-Setup-1.2.4.exe")]
    [InlineData("bytes", 0)]
    [InlineData("bytes", 8589934593)]
    [InlineData("sha256", "8d4266fd4e6338d13b845fcf289579d209c897823b9217da3e161936f031589")]
    public void ParseRejectsEachRule(string field, object value)
    {
        // Cases: a two-part version, another product, an installer URL naming a different version
        // than the version field, zero bytes, a very large byte count, and a changed hash.
        Assert.Throws<InvalidDataException>(() => ClientRelease.Parse(Feed(field, value)));
    }

    [Theory]
    [InlineData("abcde")]
    [InlineData("abc")]
    [InlineData("abce")]
    public async Task VerifyAndCopyRejectsWrongSizeOrHash(string body)
    {
        ClientRelease release = ClientRelease.Parse(Feed());
        // "abcde" and "abc" differ from the declared 4 bytes; "abce" has the right length, so it
        // must fail on the hash.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateFeed.VerifyAndCopy(
            new MemoryStream(Encoding.ASCII.GetBytes(body)), new MemoryStream(), release, p => { },
            CancellationToken.None));
    }

    [Theory]
    [InlineData("http://dratevo.com/downloads/ac2/v1.2.3/AC2-Unreal-Setup-1.2.3.exe")]
    [InlineData("https://updates.example/downloads/ac2/v1.2.3/AC2-Unreal-Setup-1.2.3.exe")]
    public async Task DownloadRefusesOtherInstallerHosts(string installer)
    {
        // Built directly rather than through Parse, so Download's own host check is what rejects
        // plain http and the other host.
        var release = new ClientRelease { Version = new Version(1, 2, 3), Installer = new Uri(installer), Bytes = 4, Sha256 = Sha };
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
        InvalidDataException e = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateFeed.Download(
            release, path, p => { }, CancellationToken.None));
        Assert.Equal("Unexpected installer host.", e.Message);
        // The refusal happens before anything is written at the target path.
        Assert.False(File.Exists(path));
    }
}

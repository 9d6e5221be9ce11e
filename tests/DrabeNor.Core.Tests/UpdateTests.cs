/*
 * Tests UpdateService against an in-process HttpMessageHandler that answers from a table of
 * address to status and body, with a real AuthenticodeVerifier and a start callback that only
 * records what would be launched. Each test publishes an index through CheckAsync, which serves
 * latest.json built from the package's size and SHA-256 unless overridden, then calls
 * DownloadAsync or LaunchAsync. The failure paths are checked to leave the download directory
 * empty and start nothing. The package is random bytes, so it carries no signature.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using DrabeNor.Core;

namespace DrabeNor.Core.Tests;

/// <summary>
/// The update job as MainViewModel joins UpdateService, against a release server stand-in inside
/// the test; the real Authenticode verifier stays in force.
/// </summary>
public class UpdateTests : IDisposable
{
    /// <summary>
    /// 200,000 random bytes shared by all tests in the class; the served size and hash default to
    /// these bytes.
    /// </summary>
    private static readonly byte[] Package = RandomNumberGenerator.GetBytes(200_000);
    private readonly string directory = Directory.CreateTempSubdirectory("drabenor-updates-").FullName;
    private readonly Dictionary<string, (HttpStatusCode Status, byte[] Body)> responses = new();
    private readonly List<ProcessStartInfo> started = [];
    private readonly UpdateService updater;

    public UpdateTests()
    {
        var config = new ManagerConfig { UpdateIndexUrl = "https://updates.test/drabenor/latest.json" };
        // The callback records each ProcessStartInfo and returns null, so no process is started;
        // the launch test checks the list stays empty.
        updater = new UpdateService(config, new HttpClient(new ReleaseServer(responses)), directory, new AuthenticodeVerifier(), start => { started.Add(start); return null; });
        Serve("files/setup.exe", Package);
    }

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>
    /// Serving the same path again replaces the earlier response, which lets a test change the
    /// index or the package between calls.
    /// </summary>
    private void Serve(string path, byte[] body, HttpStatusCode status = HttpStatusCode.OK)
        => responses["https://updates.test/drabenor/" + path] = (status, body);

    /// <summary>
    /// version defaults to 1.7.0, above the 1.6.0 passed as current; sha256 and size default to the
    /// real package unless a test passes wrong ones.
    /// </summary>
    private async Task<UpdateIndex> CheckAsync(string version = "1.7.0", string? sha256 = null, long? size = null)
    {
        Serve("latest.json", Files.Utf8.GetBytes(Json.Serialize(new Dictionary<string, object?>
        {
            ["version"] = version, ["download_url"] = "files/setup.exe", ["size_bytes"] = size ?? Package.Length,
            ["sha256"] = sha256 ?? Convert.ToHexStringLower(SHA256.HashData(Package)), ["release_notes"] = "修复若干问题",
        })));
        return await updater.CheckAsync();
    }

    private sealed class Recorder : IProgress<DownloadProgress>
    {
        public List<DownloadProgress> Reports { get; } = [];
        public void Report(DownloadProgress value) => Reports.Add(value);
    }

    [Fact]
    public async Task DownloadStopsAtTheMissingPublisherAndLeavesNoFile()
    {
        var index = await CheckAsync();
        Assert.Equal(("1.7.0", "https://updates.test/drabenor/files/setup.exe", "修复若干问题"), (index.Version, index.DownloadUrl, index.ReleaseNotes));
        var progress = new Recorder();
        var error = await Assert.ThrowsAsync<ManagerException>(() => updater.DownloadAsync(index, "1.6.0", progress));
        Assert.StartsWith("尚未配置正式发布者证书指纹", error.Message);
        // The last report shows the full length and 100 percent, so the package downloaded
        // completely before the publisher check refused it and no file stayed.
        Assert.Equal(Package.Length, progress.Reports[^1].Received);
        Assert.Equal(100, progress.Reports[^1].Percent);
        Assert.Empty(Directory.GetFiles(directory));
    }

    [Fact]
    public async Task MismatchesOlderVersionsAndRedirectsAreRefused()
    {
        var hash = await Assert.ThrowsAsync<ManagerException>(async () => await updater.DownloadAsync(await CheckAsync(sha256: new string('0', 64)), "1.6.0", new Recorder()));
        Assert.Equal("安装包 SHA-256 校验失败。", hash.Message);
        var size = await Assert.ThrowsAsync<ManagerException>(async () => await updater.DownloadAsync(await CheckAsync(size: 1000), "1.6.0", new Recorder()));
        Assert.Equal("服务器返回的安装包大小与索引不一致。", size.Message);
        // An index at the current version is refused before any download.
        var same = await Assert.ThrowsAsync<ManagerException>(async () => await updater.DownloadAsync(await CheckAsync("1.6.0"), "1.6.0", new Recorder()));
        Assert.StartsWith("当前版本不需要更新", same.Message);
        var index = await CheckAsync();
        // The package address now answers 302 Found, and the download refuses it instead of
        // following the redirect.
        Serve("files/setup.exe", [], HttpStatusCode.Found);
        var redirect = await Assert.ThrowsAsync<ManagerException>(() => updater.DownloadAsync(index, "1.6.0", new Recorder()));
        Assert.StartsWith("安装包地址发生跳转", redirect.Message);
        Assert.Empty(Directory.GetFiles(directory));
    }

    [Fact]
    public async Task BadIndexIsRefused()
    {
        // A non-numeric version makes CheckAsync throw ManagerException, whereas UpdateIndex.Parse
        // alone throws FormatException in RulesTests.
        Serve("latest.json", Files.Utf8.GetBytes("""{"version":"最新","download_url":"files/setup.exe"}"""));
        var error = await Assert.ThrowsAsync<ManagerException>(() => updater.CheckAsync());
        Assert.Equal("最新版本索引格式无效。", error.Message);
    }

    [Fact]
    public async Task LaunchRefusesAnUnsignedInstaller()
    {
        var installer = Path.Combine(directory, "setup.exe");
        File.WriteAllBytes(installer, Package);
        await Assert.ThrowsAsync<ManagerException>(() => updater.LaunchAsync(installer));
        Assert.Empty(started);
    }

    /// <summary>
    /// The release server: answers each https address from the test's table, 404 otherwise.
    /// </summary>
    private sealed class ReleaseServer(Dictionary<string, (HttpStatusCode Status, byte[] Body)> responses) : HttpMessageHandler
    {
        /// <summary>
        /// Looks up the full request URI string; any address not in the table gets 404, and method
        /// and body are ignored.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(responses.TryGetValue(request.RequestUri!.ToString(), out var response)
                ? new HttpResponseMessage(response.Status) { Content = new ByteArrayContent(response.Body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}

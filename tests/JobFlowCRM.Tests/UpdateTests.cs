/*
 * Checks the update check against a ReleaseServer fixture that all tests in the class share,
 * reached through a process-wide default proxy. Each test sets the fixture's Manifest before
 * calling AppUpdates.CheckAsync, then inspects the parsed release or the server's last request.
 */
using System.Net;
using JobFlowCRM.Stubs;

namespace JobFlowCRM.Tests;

public sealed class UpdateTests : IClassFixture<ReleaseServer>
{
    private readonly ReleaseServer _server;

    public UpdateTests(ReleaseServer server)
    {
        _server = server;
        // AppUpdates' client takes the default proxy on its first request, so every test sets it.
        HttpClient.DefaultProxy = new WebProxy(server.ProxyAddress);
    }

    /// <summary>
    /// Builds schema-1 JSON in which only version, download URL and notes vary; notes go in
    /// unescaped, so they must not contain quotes.
    /// </summary>
    private static string Manifest(string version, string downloadUrl, string notes = "Fixes.") =>
        $$"""{"schemaVersion":1,"version":"{{version}}","downloadUrl":"{{downloadUrl}}","sha256":"{{new string('a', 64)}}","size":1024,"publishedAt":"2026-12-01T00:00:00Z","notes":"{{notes}}"}""";

    [Fact]
    public async Task CheckAsyncReturnsTheServedRelease()
    {
        _server.Manifest = Manifest("2.3.4", "https://belredor.com/downloads/jobflow/JobFlow-Setup-2.3.4.exe");

        var release = await AppUpdates.CheckAsync();

        Assert.Equal("2.3.4", release.Version);
        // 2.3.4 counts as newer than 2.3 but not newer than 2.3.4 itself.
        Assert.True(release.IsNewerThan(new Version(2, 3)));
        Assert.False(release.IsNewerThan(new Version(2, 3, 4)));
    }

    [Fact]
    public async Task CheckAsyncRevalidatesAndRefusesOversizeOrForeignManifests()
    {
        _server.Manifest = Manifest("2.3.4", "https://belredor.com/downloads/jobflow/JobFlow-Setup-2.3.4.exe");
        await AppUpdates.CheckAsync();
        Assert.Contains("Cache-Control: no-cache", _server.LastRequest, StringComparison.OrdinalIgnoreCase);

        // About 17 KiB of notes makes the body large enough that the check is expected to fail.
        _server.Manifest = Manifest("2.3.4", "https://belredor.com/downloads/jobflow/JobFlow-Setup-2.3.4.exe", new string('x', 17 * 1024));
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => AppUpdates.CheckAsync());

        // Parse rejects a download host other than the expected one and a file name whose version
        // differs from the manifest's.
        Assert.Throws<InvalidDataException>(() => AppRelease.Parse(Manifest("2.3.4", "https://elsewhere.example/downloads/jobflow/JobFlow-Setup-2.3.4.exe")));
        Assert.Throws<InvalidDataException>(() => AppRelease.Parse(Manifest("2.3.4", "https://belredor.com/downloads/jobflow/JobFlow-Setup-2.3.3.exe")));
    }
}

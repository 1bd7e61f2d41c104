/*
 * Fetches the latest-release manifest over HTTPS and turns it into a checked AppRelease record.
 * CheckAsync sends an uncached GET, fails on a non-success status, reads at most 16 KB of body and
 * passes the text to Parse. Parse deserializes with case-insensitive property names and throws
 * InvalidDataException on any bad schema version, version string, download address, hash, size or
 * date. Callers then use IsNewerThan to compare the accepted release with the installed version.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JobFlowCRM;

public sealed record AppRelease(int SchemaVersion, string Version, string DownloadUrl, string Sha256, long Size, string PublishedAt, string Notes)
{
    /// <summary>
    /// Every check must pass before the record is returned, so callers never see a partly valid
    /// release.
    /// </summary>
    public static AppRelease Parse(string json)
    {
        var release = JsonSerializer.Deserialize<AppRelease>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("The release information is empty.");
        // The download must be an https address on belredor.com, on the default port, with no user
        // info, whose path names exactly this version's installer. A manifest pointing elsewhere
        // is rejected.
        if (release.SchemaVersion != 1 || !IsReleaseVersion(release.Version) ||
            !Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme != "https" || uri.Host != "belredor.com" || uri.UserInfo.Length > 0 || !uri.IsDefaultPort ||
            uri.AbsolutePath != "/downloads/jobflow/JobFlow-Setup-" + release.Version + ".exe" ||
            !Regex.IsMatch(release.Sha256 ?? "", "^[a-fA-F0-9]{64}$") ||
            release.Size <= 0 || !DateTimeOffset.TryParse(release.PublishedAt, out _))
            throw new InvalidDataException("The release information is invalid.");
        return release;
    }
    /// <summary>
    /// The installed version is reduced to Major.Minor.Build with a missing Build (-1) read as 0,
    /// so installed 2.3 compares as 2.3.0 and release "2.3.1" counts as newer.
    /// </summary>
    public bool IsNewerThan(Version installed) => System.Version.Parse(Version) > new Version(installed.Major, installed.Minor, Math.Max(0, installed.Build));
    /// <summary>
    /// Accepts exactly three numeric parts with no leading zeros, so "1.2.0" passes while "1.02.0"
    /// and "1.2" fail.
    /// </summary>
    private static bool IsReleaseVersion(string? value) =>
        value is not null &&
        Regex.IsMatch(value, @"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)$") &&
        System.Version.TryParse(value, out _);
}

public static class AppUpdates
{
    public const string ManifestUrl = "https://belredor.com/jobflow/latest.json";
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(12) };

    public static async Task<AppRelease> CheckAsync(CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
        // Asks caches along the way to revalidate, so a stale manifest is not served.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // Buffering with a 16 KB cap throws if the body is larger, so an oversized manifest is
        // never read into memory.
        await response.Content.LoadIntoBufferAsync(16 * 1024, cancellationToken);
        return AppRelease.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
    }
}

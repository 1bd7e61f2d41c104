namespace JobFlowCRM;

/// <summary>
/// A job posting handed in by the search agent. Text properties never hold null: each setter maps
/// null to "".
/// </summary>
public sealed class JobIngestRequest
{
    public string Category { get; set => field = value ?? ""; } = "";
    public string Tags { get; set => field = value ?? ""; } = "";
    public string SearchQuery { get; set => field = value ?? ""; } = "";
    public string PostingState { get; set => field = value ?? ""; } = "";
    public string EffectiveUrl { get; set => field = value ?? ""; } = "";
    public string Location { get; set => field = value ?? ""; } = "";
    public string WorkMode { get; set => field = value ?? ""; } = "";
    public string Source { get; set => field = value ?? ""; } = "";
    public string SourceExternalId { get; set => field = value ?? ""; } = "";
    public string Salary { get; set => field = value ?? ""; } = "";
    public string Description { get; set => field = value ?? ""; } = "";
}

public static class JobIngestionService
{
    /// <summary>
    /// One value for every spelling of a posting's address: lower-case scheme and host, no
    /// fragment, no default port, no utm_* parameters and no trailing slash on the path. Text that
    /// is not an absolute http or https address gives "".
    /// </summary>
    public static string CanonicalizeUrl(string? url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return "";
        var query = string.Join('&', uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(parameter => !parameter.StartsWith("utm_", StringComparison.OrdinalIgnoreCase)));
        return uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath.TrimEnd('/') + (query.Length > 0 ? "?" + query : "");
    }

    /// <summary>
    /// Folds each part as a company name is folded for comparison, so "Acme, Inc." / "Senior
    /// Engineer" / "Remote" and "ACME Corp" / "senior engineer" / "remote" give the same value.
    /// </summary>
    public static string WeakFingerprint(string? company, string? jobTitle, string? location) =>
        string.Join('|', AppliedCompanyFilter.CompanyKey(company), AppliedCompanyFilter.CompanyKey(jobTitle), AppliedCompanyFilter.CompanyKey(location));
}

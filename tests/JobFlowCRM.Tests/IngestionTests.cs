/*
 * Checks the two duplicate keys from JobIngestionService: the canonical posting URL and the weak
 * company/title/location fingerprint.
 */
namespace JobFlowCRM.Tests;

public sealed class IngestionTests
{
    [Fact]
    public void CanonicalizeUrlGivesOneValueForEverySpellingOfAPosting()
    {
        var canonical = JobIngestionService.CanonicalizeUrl("https://jobs.example.com/postings/42?ref=board");
        Assert.Equal("https://jobs.example.com/postings/42?ref=board", canonical);
        // Surrounding spaces, an upper-case scheme and host, the default port 443, a trailing
        // slash, utm_ parameters in any case and the fragment all fold away; ref=board stays.
        Assert.Equal(canonical, JobIngestionService.CanonicalizeUrl("  HTTPS://Jobs.Example.COM:443/postings/42/?utm_source=mail&ref=board&UTM_campaign=x#apply "));
        // A non-default port is kept, and a query made only of utm_ parameters loses its "?".
        Assert.Equal("http://jobs.example.com:8080/postings/42", JobIngestionService.CanonicalizeUrl("http://jobs.example.com:8080/postings/42?utm_medium=feed"));
        Assert.Equal("", JobIngestionService.CanonicalizeUrl(""));
        // Without a scheme the text is not an absolute address, so the result is empty.
        Assert.Equal("", JobIngestionService.CanonicalizeUrl("jobs.example.com/postings/42"));
        Assert.Equal("", JobIngestionService.CanonicalizeUrl("ftp://jobs.example.com/postings/42"));
    }

    [Fact]
    public void WeakFingerprintFoldsCompanyTitleAndLocation()
    {
        var fingerprint = JobIngestionService.WeakFingerprint("Acme, Inc.", "Senior  Engineer", "Remote");
        Assert.Equal(fingerprint, JobIngestionService.WeakFingerprint("ACME Corp", "senior engineer", "remote"));
        // Dropping "Senior" changes the title part, so the fingerprints differ.
        Assert.NotEqual(fingerprint, JobIngestionService.WeakFingerprint("Acme", "Engineer", "Remote"));
        Assert.NotEqual(fingerprint, JobIngestionService.WeakFingerprint("Acme", "Senior Engineer", "Boston"));
    }
}

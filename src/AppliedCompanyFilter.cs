/*
 * Finds the companies a user has already applied to and reduces their names to keys for matching.
 * A job counts as applied when it has an application date, its current status is in
 * AppliedStatuses, or a "Status" activity entry records a change from or to one of those statuses.
 * Blank company names are dropped and repeats merged ignoring case. AppliedCompanyKeys then maps
 * each name through CompanyKey.
 */
using System.Text;

namespace JobFlowCRM;

internal static class AppliedCompanyFilter
{
    private static readonly HashSet<string> AppliedStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Applied", "Screening", "Interviewing", "Offer", "Accepted", "Rejected", "Withdrawn"
    };
    private static readonly HashSet<string> LegalSuffixes = new(StringComparer.Ordinal)
    {
        "INC", "INCORPORATED", "CORP", "CORPORATION", "LLC", "LLP", "LTD", "LIMITED", "PLC", "GMBH"
    };

    public static IEnumerable<string> AppliedCompanies(IEnumerable<JobApplication> jobs) => jobs
        .Where(job => job.DateApplied is not null
                      || AppliedStatuses.Contains(job.Status)
                      || job.Activity.Any(entry => entry.Kind == "Status"
                                                   && AppliedStatuses.Any(status =>
                                                       entry.Description.Contains("from " + status + " to ", StringComparison.OrdinalIgnoreCase)
                                                       || entry.Description.EndsWith(" to " + status, StringComparison.OrdinalIgnoreCase))))
        .Select(job => job.Company)
        .Where(company => !string.IsNullOrWhiteSpace(company))
        .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Names made only of punctuation or spaces give an empty key and are left out of the set.
    /// </summary>
    public static HashSet<string> AppliedCompanyKeys(IEnumerable<JobApplication> jobs) =>
        AppliedCompanies(jobs).Select(CompanyKey).Where(key => key.Length > 0).ToHashSet(StringComparer.Ordinal);

    public static string CompanyKey(string? company)
    {
        // Non-alphanumeric characters become word breaks and trailing legal suffixes are removed
        // while more than one word remains, so "Acme, Inc." becomes ACME plus INC, then "ACME",
        // while a bare "Inc." stays "INC".
        var words = new string((company ?? "").Normalize(NormalizationForm.FormKC).ToUpperInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : ' ').ToArray()).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        while (words.Count > 1 && LegalSuffixes.Contains(words[^1])) words.RemoveAt(words.Count - 1);
        return string.Concat(words);
    }
}

/*
 * Holds the settings and bookkeeping for scheduled job searches. AutoSearchProfile bundles the
 * resume, the model choice and consent with a SearchCriteria and a SearchSchedule, and its
 * Validate collects messages from all three into one list. SearchSchedule turns its frequency,
 * local time and time zone into UTC run times, validating itself first. SearchRunStatus,
 * SearchRunHistoryEntry and SearchRunResult carry the timing, outcome and added count of each run.
 */
namespace JobFlowCRM;

public sealed class AutoSearchProfile
{
    public int Version { get; set; } = 1;
    public long Revision { get; set; }
    public bool Enabled { get; set; }
    public bool PlanUsageConfirmed { get; set; }
    public DateTimeOffset? EnabledAtUtc { get; set; }
    public string ResumeFileName { get; set; } = "";
    public string ResumeText { get; set; } = "";
    public SearchCriteria Criteria { get; set; } = new();
    public SearchSchedule Schedule { get; set; } = new();
    public string ModelId { get; set; } = "";
    /// <summary>
    /// Collects every problem rather than stopping at the first; an empty list means the profile is
    /// usable. A null Criteria or Schedule adds one placeholder message instead of throwing.
    /// </summary>
    public List<string> Validate()
    {
        var problems = new List<string>();
        if (Version != 1)
            problems.Add("This search profile version is not supported.");
        if (string.IsNullOrWhiteSpace(ResumeFileName) || string.IsNullOrWhiteSpace(ResumeText))
            problems.Add("Upload a resume with selectable text.");
        if (ResumeText.Length > AutoSearchStore.MaximumResumeCharacters)
            problems.Add("Resume text exceeds 100,000 characters.");
        if (string.IsNullOrWhiteSpace(ModelId))
            problems.Add("Select a connected agent model.");
        if (!PlanUsageConfirmed)
            problems.Add("Confirm use of your resume, criteria, and ChatGPT plan for searches.");
        problems.AddRange(Criteria?.Validate() ?? new List<string> { "Define search criteria." });
        problems.AddRange(Schedule?.Validate() ?? new List<string> { "Define a search schedule." });
        return problems;
    }
}

public sealed class SearchCriteria
{
    public string RoleTitles { get; set; } = "";
    public decimal? MinimumPay { get; set; }
    public string Currency { get; set; } = "USD";
    public string PayPeriod { get; set; } = "Annual";
    public string Locations { get; set; } = "";
    public string WorkMode { get; set; } = "Any";
    public string Qualifications { get; set; } = "";
    public string Exclusions { get; set; } = "";
    public bool AllowCompanyRepeats { get; set; } = true;
    public string Goals { get; set; } = "";
    public List<string> Validate()
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(RoleTitles)) problems.Add("Enter at least one role title.");
        // A null MinimumPay matches neither bound and is accepted; 0 and 100,000,000 are both
        // allowed.
        if (MinimumPay is < 0 or > 100_000_000) problems.Add("Minimum pay must be between 0 and 100,000,000.");
        // char.IsAsciiLetter accepts either case, so "usd" passes as well as "USD".
        if (Currency.Length != 3 || !Currency.All(char.IsAsciiLetter)) problems.Add("Enter a three-letter currency code.");
        if (PayPeriod is not "Annual" and not "Hourly") problems.Add("Choose annual or hourly pay.");
        if (WorkMode is not "Any" and not "Remote" and not "Hybrid" and not "On-site") problems.Add("Choose a work arrangement.");
        if (RoleTitles.Length > 2000 || Locations.Length > 2000 || Qualifications.Length > 10_000 || Exclusions.Length > 10_000 || Goals.Length > 10_000)
            problems.Add("Shorten the search criteria to fit the field limits.");
        return problems;
    }
}

public sealed partial class SearchSchedule
{
    public string Frequency { get; set; } = "Daily";
    public string LocalTime { get; set; } = "09:00";
    public string TimeZoneId { get; set; } = TimeZoneInfo.Local.Id;
    public DayOfWeek DayOfWeek { get; set; } = DayOfWeek.Monday;
    public int PostingCount { get; set; } = 10;
    /// <summary>
    /// Returns the first slot strictly after now.
    /// </summary>
    public DateTimeOffset GetNextRun(DateTimeOffset now) => FindSlot(now, forward: true);
    /// <summary>
    /// Returns the last slot at or before now, so a slot exactly at now is the latest run, not the
    /// next.
    /// </summary>
    public DateTimeOffset GetLatestScheduledRun(DateTimeOffset now) => FindSlot(now, forward: false);
    /// <summary>
    /// Walks day by day from the schedule zone's local date, up to eight days forward or back,
    /// skipping days that do not fit Frequency, and returns the first slot on the right side of
    /// now. Nine days cover a weekly slot whose time today has already passed, since the same
    /// weekday a week later is offset 7.
    /// </summary>
    private DateTimeOffset FindSlot(DateTimeOffset now, bool forward)
    {
        var problems = Validate();
        if (problems.Count > 0) throw new ArgumentException(string.Join(" ", problems));
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId);
        // Taking .Date of the converted time gives the calendar day as seen in the schedule's
        // zone, not in the machine's zone.
        var localDate = TimeZoneInfo.ConvertTime(now, timeZone).Date;
        var time = TimeOnly.ParseExact(LocalTime, "HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        for (var offset = 0; offset <= 8; offset++)
        {
            var date = localDate.AddDays(forward ? offset : -offset);
            if (Frequency == "Weekdays" && date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) continue;
            if (Frequency == "Weekly" && date.DayOfWeek != DayOfWeek) continue;
            // A time that falls in a daylight-saving gap is moved forward a minute at a time until
            // it exists, so 02:30 on a day whose clocks jump from 02:00 to 03:00 runs at 03:00.
            var local = DateTime.SpecifyKind(date.Add(time.ToTimeSpan()), DateTimeKind.Unspecified);
            while (timeZone.IsInvalidTime(local)) local = local.AddMinutes(1);
            // In the repeated hour the larger offset is chosen, which is the earlier instant:
            // 01:30 with offsets −4 and −5 becomes 05:30 UTC rather than 06:30.
            var offsetAtTime = timeZone.IsAmbiguousTime(local)
                ? timeZone.GetAmbiguousTimeOffsets(local).Max()
                : timeZone.GetUtcOffset(local);
            var utc = new DateTimeOffset(local, offsetAtTime).ToUniversalTime();
            if (forward ? utc > now : utc <= now) return utc;
        }
        // Reached only when no day in the nine-day window yields a slot on the required side of
        // now.
        throw new InvalidOperationException("Unable to calculate the next search time.");
    }
}

public sealed class ResumeDocument
{
    public string FileName { get; set; } = "";
    public string Text { get; set; } = "";
}

public sealed class SearchRunStatus
{
    public DateTimeOffset? LastRunUtc { get; set; }
    public DateTimeOffset? LastSuccessUtc { get; set; }
    public DateTimeOffset? NextRunUtc { get; set; }
    public DateTimeOffset? LastScheduledSlotUtc { get; set; }
    public string LastMessage { get; set; } = "";
    public int LastAddedCount { get; set; }
    public bool IsRunning { get; set; }
    public List<SearchRunHistoryEntry> History { get; set; } = new();
}

public sealed class SearchRunHistoryEntry
{
    public DateTimeOffset StartedUtc { get; set; }
    public DateTimeOffset CompletedUtc { get; set; }
    public bool Succeeded { get; set; }
    public string Message { get; set; } = "";
    public int CountAdded { get; set; }
}

public sealed class SearchRunResult
{
    public bool Succeeded { get; set; }
    public bool Skipped { get; set; }
    public string Message { get; set; } = "";
    public int CountAdded { get; set; }
}

/*
 * Checks a search schedule's settings and returns one message per broken rule, so a caller can
 * show every problem at once. An empty list means the schedule passes.
 */
using System.Globalization;

namespace JobFlowCRM;

public sealed partial class SearchSchedule
{
    public List<string> Validate()
    {
        var problems = new List<string>();
        if (Frequency is not "Daily" and not "Weekdays" and not "Weekly") problems.Add("Choose daily, weekday, or weekly searches.");
        // The exact "HH:mm" format rejects "9:00" and "24:00".
        if (!TimeOnly.TryParseExact(LocalTime, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) problems.Add("Enter the search time as 24-hour HH:mm.");
        if (string.IsNullOrWhiteSpace(TimeZoneId)) problems.Add("Choose a time zone.");
        if (!Enum.IsDefined(DayOfWeek)) problems.Add("Choose a day of the week.");
        // The range is inclusive: 1 and 50 pass, 0 and 51 fail.
        if (PostingCount is < 1 or > 50) problems.Add("Postings per search must be between 1 and 50.");
        return problems;
    }
}

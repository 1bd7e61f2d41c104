/*
 * Checks when SearchSchedule runs next and when it last ran, for daily, weekday and weekly
 * frequencies and for a zone with daylight saving. It also checks that Validate reports each
 * broken rule.
 */
namespace JobFlowCRM.Tests;

public sealed class ScheduleTests
{
    /// <summary>
    /// Every instant is in 2026 at offset zero, so expected values read as UTC clock times.
    /// </summary>
    private static DateTimeOffset Utc(int month, int day, int hour, int minute = 0) => new(2026, month, day, hour, minute, 0, TimeSpan.Zero);

    [Fact]
    public void DailyScheduleGivesTheNextAndLatestRun()
    {
        var schedule = new SearchSchedule { Frequency = "Daily", LocalTime = "09:00", TimeZoneId = "UTC" };

        // At 08:00 UTC the next 09:00 run is the same day and the latest past run is the day
        // before.
        Assert.Equal(Utc(12, 14, 9), schedule.GetNextRun(Utc(12, 14, 8)));
        Assert.Equal(Utc(12, 13, 9), schedule.GetLatestScheduledRun(Utc(12, 14, 8)));
    }

    [Fact]
    public void WeekdayAndWeeklySchedulesSkipDaysAndFollowTheirTimeZone()
    {
        // 2026-12-18 is a Friday and 2026-12-14 a Monday.
        var weekdays = new SearchSchedule { Frequency = "Weekdays", LocalTime = "09:00", TimeZoneId = "UTC" };
        // After Friday's run, weekday runs skip the weekend to Monday the 21st, and from Sunday
        // the latest run is still Friday.
        Assert.Equal(Utc(12, 21, 9), weekdays.GetNextRun(Utc(12, 18, 10)));
        Assert.Equal(Utc(12, 18, 9), weekdays.GetLatestScheduledRun(Utc(12, 20, 12)));

        var weekly = new SearchSchedule { Frequency = "Weekly", DayOfWeek = DayOfWeek.Monday, LocalTime = "09:00", TimeZoneId = "UTC" };
        Assert.Equal(Utc(12, 21, 9), weekly.GetNextRun(Utc(12, 14, 9)));
        // A run falling exactly on the given instant counts as the latest but not as the next; one
        // minute earlier, the latest is the previous Monday.
        Assert.Equal(Utc(12, 14, 9), weekly.GetLatestScheduledRun(Utc(12, 14, 9)));
        Assert.Equal(Utc(12, 7, 9), weekly.GetLatestScheduledRun(Utc(12, 14, 8, 59)));

        var newYork = new SearchSchedule { Frequency = "Daily", LocalTime = "09:00", TimeZoneId = "America/New_York" };
        // 09:00 in New York is 14:00 UTC in December (UTC−5) and 13:00 UTC in July (UTC−4). At
        // 03:00 UTC it is still the previous evening there, so the next run is 14:00 the same UTC
        // day.
        Assert.Equal(Utc(12, 14, 14), newYork.GetNextRun(Utc(12, 14, 12)));
        Assert.Equal(Utc(7, 1, 13), newYork.GetNextRun(Utc(7, 1, 12)));
        Assert.Equal(Utc(12, 14, 14), newYork.GetNextRun(Utc(12, 14, 3)));
    }

    [Fact]
    public void ValidateReportsEveryScheduleProblem()
    {
        Assert.Empty(new SearchSchedule { Frequency = "Weekly", LocalTime = "23:59", TimeZoneId = "UTC", PostingCount = 50 }.Validate());
        var problems = new SearchSchedule { Frequency = "Hourly", LocalTime = "9:00", TimeZoneId = " ", DayOfWeek = (DayOfWeek)7, PostingCount = 0 }.Validate();
        // Every field is wrong, and Validate reports all five problems instead of stopping at the
        // first.
        Assert.Equal(5, problems.Count);
        // The defaults pass, so each of these schedules has only the one bad value.
        Assert.Single(new SearchSchedule { LocalTime = "24:00", TimeZoneId = "UTC" }.Validate());
        Assert.Single(new SearchSchedule { TimeZoneId = "UTC", PostingCount = 51 }.Validate());
        // An unknown frequency makes GetNextRun throw rather than return a time.
        Assert.Throws<ArgumentException>(() => new SearchSchedule { Frequency = "Monthly", TimeZoneId = "UTC" }.GetNextRun(DateTimeOffset.UtcNow));
    }
}

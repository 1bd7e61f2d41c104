namespace JobFlowCRM.Tests;

public sealed class ScheduleTests
{
    [Fact]
    public void ValidateReportsEveryScheduleProblem()
    {
        Assert.Empty(new SearchSchedule { Frequency = "Weekly", LocalTime = "23:59", TimeZoneId = "UTC", PostingCount = 50 }.Validate());
        var problems = new SearchSchedule { Frequency = "Hourly", LocalTime = "9:00", TimeZoneId = " ", DayOfWeek = (DayOfWeek)7, PostingCount = 0 }.Validate();
        Assert.Equal(5, problems.Count);
        Assert.Single(new SearchSchedule { LocalTime = "24:00", TimeZoneId = "UTC" }.Validate());
        Assert.Single(new SearchSchedule { TimeZoneId = "UTC", PostingCount = 51 }.Validate());
        Assert.Throws<ArgumentException>(() => new SearchSchedule { Frequency = "Monthly", TimeZoneId = "UTC" }.GetNextRun(DateTimeOffset.UtcNow));
    }
}

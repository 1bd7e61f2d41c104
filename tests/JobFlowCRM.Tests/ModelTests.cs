/*
 * Checks JobApplication's rules for copying, change tracking, the activity log, follow-up due
 * dates and search text. It also checks that each default value appears in its Catalog list and
 * which statuses count as terminal.
 */
namespace JobFlowCRM.Tests;

public sealed class ModelTests
{
    [Fact]
    public void CreateEditableCopyKeepsIdentityAndTrimsText()
    {
        var original = new JobApplication
        {
            Company = "  Acme ",
            JobTitle = " Engineer ",
            Description = "  keeps its spaces ",
            Status = "Applied",
            CreatedAt = new DateTime(2026, 1, 1),
            UpdatedAt = new DateTime(2026, 1, 2)
        };

        // The editable copy keeps Id and both timestamps and trims Company and JobTitle, but
        // leaves Description's spaces untouched.
        var copy = original.CreateEditableCopy();
        Assert.Equal((original.Id, original.CreatedAt, original.UpdatedAt), (copy.Id, copy.CreatedAt, copy.UpdatedAt));
        Assert.Equal(("Acme", "Engineer", "  keeps its spaces ", "Applied"), (copy.Company, copy.JobTitle, copy.Description, copy.Status));

        var target = new JobApplication();
        var targetIdentity = (target.Id, target.CreatedAt, target.UpdatedAt);
        // ApplyScalarFrom copies values onto an existing record but keeps the target's own Id and
        // timestamps; the copied company arrives trimmed.
        target.ApplyScalarFrom(original);
        Assert.Equal(targetIdentity, (target.Id, target.CreatedAt, target.UpdatedAt));
        Assert.Equal("Acme", target.Company);
    }

    [Fact]
    public void ChangesActivityFollowUpAndSearchTextFollowTheirRules()
    {
        var application = new JobApplication { Company = "Acme", JobTitle = "Engineer", PostingUrl = "https://jobs.example.com/1", NextAction = "Call back" };
        var changes = new List<string>();
        // The handler records the property name with its old and new values; the first argument is
        // ignored here.
        application.TrackChange = (_, name, oldValue, newValue) => changes.Add($"{name}: {oldValue} > {newValue}");
        application.Status = "Applied";
        // Assigning the same value again reports nothing.
        application.Status = "Applied";
        // A blank status falls back to Saved, and that counts as a change.
        application.Status = " ";
        application.OutreachStage = "Connected";
        // A null outreach stage resets to Not started.
        application.OutreachStage = null!;
        Assert.Equal(new[] { "Status: Saved > Applied", "Status: Applied > Saved", "OutreachStage: Not started > Connected", "OutreachStage: Connected > Not started" }, changes);

        // An old UpdatedAt makes it visible that AddActivity moves the timestamp forward.
        application.UpdatedAt = new DateTime(2000, 1, 1);
        var announced = new List<string?>();
        application.PropertyChanged += (_, e) => announced.Add(e.PropertyName);
        application.AddActivity("Note", "first");
        application.AddActivity("Note", "second");
        // Activity lists the newest entry first.
        Assert.Equal(new[] { "second", "first" }, application.Activity.Select(entry => entry.Description));
        // AddActivity also stamps UpdatedAt no earlier than the entry, LastActivityAt follows
        // UpdatedAt, and a PropertyChanged event is raised for it.
        Assert.True(application.UpdatedAt >= application.Activity[0].OccurredAt);
        Assert.Equal(application.UpdatedAt, application.LastActivityAt);
        Assert.Contains(nameof(JobApplication.LastActivityAt), announced);

        // Today at 23:00 is due, tomorrow is not; an archived record is not due even three days
        // overdue.
        application.NextActionDate = DateTime.Today.AddHours(23);
        Assert.True(application.IsFollowUpDue);
        application.NextActionDate = DateTime.Today.AddDays(1);
        Assert.False(application.IsFollowUpDue);
        application.NextActionDate = DateTime.Today.AddDays(-3);
        application.IsArchived = true;
        Assert.False(application.IsFollowUpDue);

        // SearchableText starts with company and title and includes status and outreach stage; the
        // URL and next action are left out.
        Assert.StartsWith("Acme Engineer ", application.SearchableText);
        Assert.Contains(" Saved Not started ", application.SearchableText);
        Assert.DoesNotContain("jobs.example.com", application.SearchableText);
        Assert.DoesNotContain("Call back", application.SearchableText);
    }

    [Fact]
    public void CatalogHoldsTheRecordDefaultsAndTheTerminalStatuses()
    {
        var application = new JobApplication();
        Assert.Contains(application.Status, Catalog.Statuses);
        Assert.Contains(application.OutreachStage, Catalog.OutreachStages);
        Assert.Contains(application.Priority, Catalog.Priorities);
        Assert.Contains(application.WorkMode, Catalog.WorkModes);
        Assert.Contains(application.PostingState, Catalog.PostingStates);
        Assert.Contains(new OutreachAttempt().Channel, Catalog.Channels);
        Assert.Contains(new OutreachAttempt().Type, Catalog.OutreachTypes);
        Assert.Contains(new OutreachAttempt().Outcome, Catalog.Outcomes);
        // Filtering the status list in order yields exactly the three terminal statuses; the check
        // is case-sensitive, so "accepted" does not count.
        Assert.Equal(new[] { "Accepted", "Rejected", "Withdrawn" }, Catalog.Statuses.Where(Catalog.IsTerminalStatus));
        Assert.False(Catalog.IsTerminalStatus("accepted"));
    }
}

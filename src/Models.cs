/*
 * Defines the data model for tracked job applications: a change-notifying base class, the
 * application record with its outreach attempts, notes and activity log, and a StoreData root that
 * holds the collection with a version and revision. Property setters go through SetField, so
 * bindings hear only about real changes. Status and OutreachStage also report old and new values
 * to an optional TrackChange callback that is left out of JSON. CreateEditableCopy and
 * ApplyScalarFrom let a caller edit a detached copy and then write its trimmed scalar values back,
 * while AddActivity prepends log entries.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace JobFlowCRM;

public abstract class ObservableModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Uses the default equality comparer for T, so strings compare by value: setting "Saved" over
    /// "Saved" returns false and raises no event. Callers such as Status use the true result to
    /// decide whether to report a change.
    /// </summary>
    protected bool SetField<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// Also called directly for computed properties like LastActivityAt, which have no backing
    /// field and so never pass through SetField.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// Every string setter replaces null with a default instead of storing null, so readers never get a
/// null string. Only Status and OutreachStage also treat whitespace-only input as missing.
/// </summary>
public sealed class JobApplication : ObservableModel
{
    private string _company = "";
    private string _jobTitle = "";
    private string _postingUrl = "";
    private string _location = "";
    private string _workMode = "Not specified";
    private string _source = "";
    private string _salary = "";
    private string _description = "";
    private string _tags = "";
    private string _status = "Saved";
    private string _outreachStage = "Not started";
    private string _priority = "Normal";
    private string _nextAction = "";
    private string _contactName = "";
    private string _contactRole = "";
    private string _contactEmail = "";
    private string _contactLinkedIn = "";
    private string _generalNotes = "";
    /// <summary>
    /// Defaults to the day the instance is built. A record deserialized without this value keeps
    /// that day.
    /// </summary>
    private DateTime? _dateFound = DateTime.Today;
    private DateTime? _dateApplied;
    private DateTime? _deadline;
    private DateTime? _nextActionDate;
    private bool _isArchived;
    /// <summary>
    /// Starts at construction time. CreateEditableCopy overwrites it on the copy because
    /// ApplyScalarFrom does not carry it over.
    /// </summary>
    private DateTime _updatedAt = DateTime.Now;
    private string _reviewState = "Reviewed";
    private string _origin = "Manual";
    private string _discoveredBy = "";
    private DateTime? _firstSeenAt;
    private DateTime? _lastSeenAt;
    private string _sourceExternalId = "";
    private string _canonicalUrl = "";
    private string _postingState = "Active";
    private string _searchQuery = "";
    private string _agentRunId = "";

    /// <summary>
    /// A new instance gets a fresh Guid. CreateEditableCopy copies the original's Id, so the copy
    /// refers to the same record.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public string Company
    {
        get => _company;
        set => SetField(ref _company, value ?? "");
    }

    public string JobTitle
    {
        get => _jobTitle;
        set => SetField(ref _jobTitle, value ?? "");
    }

    public string PostingUrl
    {
        get => _postingUrl;
        set => SetField(ref _postingUrl, value ?? "");
    }

    public string Location
    {
        get => _location;
        set => SetField(ref _location, value ?? "");
    }

    public string WorkMode
    {
        get => _workMode;
        set => SetField(ref _workMode, value ?? "Not specified");
    }

    public string Source
    {
        get => _source;
        set => SetField(ref _source, value ?? "");
    }

    public string Salary
    {
        get => _salary;
        set => SetField(ref _salary, value ?? "");
    }

    public string Description
    {
        get => _description;
        set => SetField(ref _description, value ?? "");
    }

    public string Tags
    {
        get => _tags;
        set => SetField(ref _tags, value ?? "");
    }

    public string Status
    {
        get => _status;
        set
        {
            // Null or whitespace falls back to "Saved", so "  " becomes "Saved". Other values are
            // stored untrimmed and are not checked against Catalog.Statuses.
            var normalized = string.IsNullOrWhiteSpace(value)
                ? "Saved"
                : value;
            // Captured before SetField overwrites the field, so the callback can receive the
            // previous value.
            var oldValue = _status;

            // An unchanged value produces no callback, so reapplying the same status during
            // ApplyScalarFrom adds no tracking entry.
            if (!SetField(ref _status, normalized))
            {
                return;
            }

            TrackChange?.Invoke(this, nameof(Status), oldValue, normalized);
        }
    }

    public string OutreachStage
    {
        get => _outreachStage;
        set
        {
            // Same rule as Status: null or whitespace becomes "Not started", and only a real
            // change reaches TrackChange.
            var normalized = string.IsNullOrWhiteSpace(value)
                ? "Not started"
                : value;
            var oldValue = _outreachStage;

            if (!SetField(ref _outreachStage, normalized))
            {
                return;
            }

            TrackChange?.Invoke(
                this,
                nameof(OutreachStage),
                oldValue,
                normalized);
        }
    }

    public string Priority
    {
        get => _priority;
        set => SetField(ref _priority, value ?? "Normal");
    }

    public string NextAction
    {
        get => _nextAction;
        set => SetField(ref _nextAction, value ?? "");
    }

    public string ContactName
    {
        get => _contactName;
        set => SetField(ref _contactName, value ?? "");
    }

    public string ContactRole
    {
        get => _contactRole;
        set => SetField(ref _contactRole, value ?? "");
    }

    public string ContactEmail
    {
        get => _contactEmail;
        set => SetField(ref _contactEmail, value ?? "");
    }

    public string ContactLinkedIn
    {
        get => _contactLinkedIn;
        set => SetField(ref _contactLinkedIn, value ?? "");
    }

    public string GeneralNotes
    {
        get => _generalNotes;
        set => SetField(ref _generalNotes, value ?? "");
    }

    public DateTime? DateFound
    {
        get => _dateFound;
        set => SetField(ref _dateFound, value);
    }

    public DateTime? DateApplied
    {
        get => _dateApplied;
        set => SetField(ref _dateApplied, value);
    }

    public DateTime? Deadline
    {
        get => _deadline;
        set => SetField(ref _deadline, value);
    }

    public DateTime? NextActionDate
    {
        get => _nextActionDate;
        set => SetField(ref _nextActionDate, value);
    }

    public bool IsArchived
    {
        get => _isArchived;
        set => SetField(ref _isArchived, value);
    }

    public DateTime UpdatedAt
    {
        get => _updatedAt;
        set => SetField(ref _updatedAt, value);
    }

    public string ReviewState
    {
        get => _reviewState;
        set => SetField(ref _reviewState, value ?? "Reviewed");
    }

    public string Origin
    {
        get => _origin;
        set => SetField(ref _origin, value ?? "Manual");
    }

    public string DiscoveredBy
    {
        get => _discoveredBy;
        set => SetField(ref _discoveredBy, value ?? "");
    }

    public DateTime? FirstSeenAt
    {
        get => _firstSeenAt;
        set => SetField(ref _firstSeenAt, value);
    }

    public DateTime? LastSeenAt
    {
        get => _lastSeenAt;
        set => SetField(ref _lastSeenAt, value);
    }

    public string SourceExternalId
    {
        get => _sourceExternalId;
        set => SetField(ref _sourceExternalId, value ?? "");
    }

    public string CanonicalUrl
    {
        get => _canonicalUrl;
        set => SetField(ref _canonicalUrl, value ?? "");
    }

    public string PostingState
    {
        get => _postingState;
        set => SetField(ref _postingState, value ?? "Active");
    }

    public string SearchQuery
    {
        get => _searchQuery;
        set => SetField(ref _searchQuery, value ?? "");
    }

    public string AgentRunId
    {
        get => _agentRunId;
        set => SetField(ref _agentRunId, value ?? "");
    }

    /// <summary>
    /// A plain auto-property with no change notification. ApplyScalarFrom copies it from the
    /// source.
    /// </summary>
    public long RowVersion { get; set; }

    /// <summary>
    /// Neither CreateEditableCopy nor ApplyScalarFrom copies these collections, so an editable copy
    /// starts with empty ones.
    /// </summary>
    public ObservableCollection<OutreachAttempt> OutreachAttempts { get; set; } = new();

    public ObservableCollection<NoteEntry> Notes { get; set; } = new();

    public ObservableCollection<ActivityEntry> Activity { get; set; } = new();

    /// <summary>
    /// Receives the record, the property name, the old value and the new value. Because it is left
    /// out of JSON, a loaded record has no callback until a caller assigns one. CreateEditableCopy
    /// does not copy it either.
    /// </summary>
    [JsonIgnore]
    public Action<JobApplication, string, string, string>? TrackChange { get; set; }

    /// <summary>
    /// Returns the later of UpdatedAt and the newest activity time. For example, UpdatedAt 10:00
    /// with a newest entry at 11:00 gives 11:00. It is computed rather than stored, so AddActivity
    /// raises its change by hand.
    /// </summary>
    [JsonIgnore]
    public DateTime LastActivityAt => Activity.Count == 0
        ? UpdatedAt
        : Activity.Max(x => x.OccurredAt) > UpdatedAt
            ? Activity.Max(x => x.OccurredAt)
            : UpdatedAt;

    /// <summary>
    /// Compares dates only, so a next action set for 23:00 today is due from midnight, and past
    /// dates count as due. Archived records are never due.
    /// </summary>
    [JsonIgnore]
    public bool IsFollowUpDue
    {
        get
        {
            return !IsArchived
                && NextActionDate.HasValue
                && NextActionDate.Value.Date <= DateTime.Today;
        }
    }

    /// <summary>
    /// Joins the fields with single spaces. PostingUrl, Salary, NextAction, ContactLinkedIn and the
    /// discovery fields are not included, so searches over this text do not match them.
    /// </summary>
    [JsonIgnore]
    public string SearchableText
    {
        get
        {
            return string.Join(
                ' ',
                Company,
                JobTitle,
                Location,
                Source,
                Tags,
                Status,
                OutreachStage,
                ContactName,
                ContactRole,
                ContactEmail,
                GeneralNotes,
                Description);
        }
    }

    /// <summary>
    /// Copies scalar fields first, then restores the identity and timestamps that ApplyScalarFrom
    /// leaves alone. Nested collections and TrackChange are not copied, so edits to the copy leave
    /// the original as it was until they are written back.
    /// </summary>
    public JobApplication CreateEditableCopy()
    {
        var copy = new JobApplication();

        copy.ApplyScalarFrom(this);
        copy.Id = Id;
        copy.CreatedAt = CreatedAt;
        copy.UpdatedAt = UpdatedAt;

        return copy;
    }

    /// <summary>
    /// Assigns through the property setters, so each changed value raises PropertyChanged, and
    /// Status or OutreachStage changes reach TrackChange if it is set. Short text fields are
    /// trimmed, Description and GeneralNotes keep their whitespace, and choice fields are copied as
    /// they stand. Id, CreatedAt, UpdatedAt and the collections are left alone.
    /// </summary>
    public void ApplyScalarFrom(JobApplication source)
    {
        // The source strings are never null because its setters replace null, so each Trim call
        // has a value to work on.
        Company = source.Company.Trim();
        JobTitle = source.JobTitle.Trim();
        PostingUrl = source.PostingUrl.Trim();
        Location = source.Location.Trim();
        WorkMode = source.WorkMode;
        Source = source.Source.Trim();
        Salary = source.Salary.Trim();
        Description = source.Description;
        Tags = source.Tags.Trim();
        Status = source.Status;
        OutreachStage = source.OutreachStage;
        Priority = source.Priority;
        NextAction = source.NextAction.Trim();
        ContactName = source.ContactName.Trim();
        ContactRole = source.ContactRole.Trim();
        ContactEmail = source.ContactEmail.Trim();
        ContactLinkedIn = source.ContactLinkedIn.Trim();
        GeneralNotes = source.GeneralNotes;
        DateFound = source.DateFound;
        DateApplied = source.DateApplied;
        Deadline = source.Deadline;
        NextActionDate = source.NextActionDate;
        ReviewState = source.ReviewState;
        Origin = source.Origin;
        DiscoveredBy = source.DiscoveredBy;
        FirstSeenAt = source.FirstSeenAt;
        LastSeenAt = source.LastSeenAt;
        SourceExternalId = source.SourceExternalId;
        CanonicalUrl = source.CanonicalUrl;
        PostingState = source.PostingState;
        SearchQuery = source.SearchQuery;
        AgentRunId = source.AgentRunId;
        RowVersion = source.RowVersion;
    }

    public void AddActivity(string kind, string description)
    {
        // Inserting at index 0 keeps the newest entry first in the list.
        Activity.Insert(0, new ActivityEntry
        {
            Kind = kind,
            Description = description,
            OccurredAt = DateTime.Now
        });

        // Reads the clock a second time, so UpdatedAt can be a moment later than the entry's
        // OccurredAt. The UpdatedAt setter notifies only its own name, so LastActivityAt is raised
        // separately.
        UpdatedAt = DateTime.Now;
        OnPropertyChanged(nameof(LastActivityAt));
    }
}

/// <summary>
/// A plain class with no change notification. Its defaults are the first entries of
/// Catalog.Channels, OutreachTypes and Outcomes.
/// </summary>
public sealed class OutreachAttempt
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public DateTime AttemptedAt { get; set; } = DateTime.Now;

    public string Contact { get; set; } = "";

    public string Channel { get; set; } = "Email";

    public string Type { get; set; } = "Initial";

    public string Outcome { get; set; } = "Sent";

    public DateTime? FollowUpAt { get; set; }

    public string Notes { get; set; } = "";

    /// <summary>
    /// For the defaults this reads "Email · Initial · Sent".
    /// </summary>
    [JsonIgnore]
    public string Summary => $"{Channel} · {Type} · {Outcome}";
}

public sealed class NoteEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public string Text { get; set; } = "";
}

public sealed class ActivityEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public DateTime OccurredAt { get; set; } = DateTime.Now;

    public string Kind { get; set; } = "Update";

    public string Description { get; set; } = "";
}

/// <summary>
/// The root object, holding every application along with a Version that starts at 1 and a Revision
/// that starts at 0.
/// </summary>
public sealed class StoreData
{
    public int Version { get; set; } = 1;
    public long Revision { get; set; }

    public ObservableCollection<JobApplication> Applications { get; set; } = new();
}

public sealed class StatusCount
{
    public string Name { get; set; } = "";

    public int Count { get; set; }
}

/// <summary>
/// Flattens one activity entry together with the Id, company and title of its application, so a
/// single list can show entries from many applications.
/// </summary>
public sealed class ActivityDisplay
{
    public Guid ApplicationId { get; set; }

    public string Company { get; set; } = "";

    public string JobTitle { get; set; } = "";

    public DateTime OccurredAt { get; set; }

    public string Kind { get; set; } = "";

    public string Description { get; set; } = "";
}

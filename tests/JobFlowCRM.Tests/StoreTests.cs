/*
 * Checks DataStore's SQLite-backed persistence, each test in its own TempFolder. It covers saving
 * records with their children and version counters, deletes, merging saves from two stores on one
 * folder, and read-only loads. It also covers the one-time legacy JSON import, how the data folder
 * is chosen, JSON backups and CSV export. Scalar opens the database directly, bypassing the store,
 * to inspect or change rows.
 */
using Microsoft.Data.Sqlite;

namespace JobFlowCRM.Tests;

public sealed class StoreTests
{
    /// <summary>
    /// Runs one statement on its own connection and returns the first column of the first row; the
    /// values bind to $1, $2 and onward in order.
    /// </summary>
    private static object? Scalar(string database, string sql, params object[] values)
    {
        using var connection = new SqliteConnection("Data Source=" + database);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("$" + (i + 1), values[i]);
        return command.ExecuteScalar();
    }

    [Fact]
    public void SaveStoresApplicationsWithTheirChildrenAndBumpsVersions()
    {
        using var folder = new TempFolder();
        var store = new DataStore(folder.Path);
        var data = store.Load(out _);
        // A mixed-case host, trailing slash and utm parameter show that the store saves the
        // canonical URL.
        var application = new JobApplication { Company = "Acme", JobTitle = "Engineer", PostingUrl = "https://Jobs.Example.com/42/?utm_source=mail" };
        application.Notes.Add(new NoteEntry { Text = "first" });
        application.Notes.Add(new NoteEntry { Text = "second" });
        application.OutreachAttempts.Add(new OutreachAttempt { Contact = "Sam" });
        application.AddActivity("Created", "Added by hand");
        data.Applications.Add(application);
        store.Save(data);

        Assert.True(File.Exists(folder.File("jobflow.db")));
        // The first save sets both the store revision and the row version to 1.
        Assert.Equal((1L, 1L), (data.Revision, application.RowVersion));
        // A fresh store makes the load come from the database rather than from objects held in
        // memory.
        var loaded = Assert.Single(new DataStore(folder.Path).Load(out _).Applications);
        Assert.Equal("https://jobs.example.com/42", loaded.CanonicalUrl);
        // Notes come back in the order they were added.
        Assert.Equal(new[] { "first", "second" }, loaded.Notes.Select(note => note.Text));
        Assert.Equal("Sam", Assert.Single(loaded.OutreachAttempts).Contact);
        Assert.Equal("Added by hand", Assert.Single(loaded.Activity).Description);

        application.Status = "Applied";
        store.Save(data);
        // One more save after a change raises both counters by one.
        Assert.Equal((2L, 2L), (data.Revision, application.RowVersion));
        // The backup beside the database still shows Saved, the state before this second save.
        Assert.Equal("Saved", Assert.Single(store.ReadImport(folder.File("jobflow-crm-v1.backup.json")).Applications).Status);
    }

    [Fact]
    public void SaveDeletesAnApplicationRemovedFromTheList()
    {
        using var folder = new TempFolder();
        var store = new DataStore(folder.Path);
        var data = store.Load(out _);
        var removed = new JobApplication { Company = "Removed" };
        data.Applications.Add(new JobApplication { Company = "Kept" });
        data.Applications.Add(removed);
        store.Save(data);

        data.Applications.Remove(removed);
        store.Save(data);

        Assert.Equal("Kept", Assert.Single(new DataStore(folder.Path).Load(out _).Applications).Company);
        // The change log records the deletion with the actor "desktop".
        Assert.Equal("desktop", Scalar(store.DatabasePath, "SELECT actor FROM change_log WHERE operation=$1", "deleted"));
    }

    [Fact]
    public void TwoWritersOnOneFolderKeepEachOthersEdits()
    {
        using var folder = new TempFolder();
        var first = new DataStore(folder.Path);
        var firstData = first.Load(out _);
        firstData.Applications.Add(new JobApplication { Company = "Acme", JobTitle = "Engineer" });
        first.Save(firstData);
        // The second store loads only after the first has saved, so both hold the same record.
        var second = new DataStore(folder.Path);
        var secondData = second.Load(out _);

        firstData.Applications[0].Company = "Acme Labs";
        first.Save(firstData);
        // The first store's own save does not count as an external change for it, but the second
        // store sees it.
        Assert.True(second.HasExternalChanges());
        Assert.False(first.HasExternalChanges());
        secondData.Applications[0].Location = "Remote";
        // The second store saves a stale copy, yet the first store's company survives next to its
        // location, as the merged read below shows.
        second.Save(secondData);

        var merged = Assert.Single(new DataStore(folder.Path).Load(out _).Applications);
        Assert.Equal(("Acme Labs", "Engineer", "Remote"), (merged.Company, merged.JobTitle, merged.Location));
    }

    [Fact]
    public void ALocalDeleteKeepsAnotherWritersNewerEdit()
    {
        using var folder = new TempFolder();
        var first = new DataStore(folder.Path);
        var firstData = first.Load(out _);
        firstData.Applications.Add(new JobApplication { Company = "Acme" });
        first.Save(firstData);
        var second = new DataStore(folder.Path);
        var secondData = second.Load(out _);
        secondData.Applications[0].Salary = "120k";
        second.Save(secondData);

        firstData.Applications.Clear();
        // The other writer's newer salary edit outlives this delete.
        first.Save(firstData);

        // The other writer's save is still unseen here, so the store keeps reporting it.
        Assert.True(first.HasExternalChanges());
        Assert.Equal("120k", Assert.Single(first.Reload(out _).Applications).Salary);
        // Reload takes in the other writer's save, so the flag clears.
        Assert.False(first.HasExternalChanges());
    }

    [Fact]
    public void LoadReadOnlyReadsTheStoreAndWritesNothing()
    {
        using var folder = new TempFolder();
        var store = new DataStore(folder.Path);
        var data = store.Load(out _);
        data.Applications.Add(new JobApplication { Company = "Acme" });
        store.Save(data);
        var files = Directory.GetFiles(folder.Path);
        // The file list and database bytes are captured before the read-only load and compared
        // afterwards to prove that no file was added or changed.
        var bytes = File.ReadAllBytes(store.DatabasePath);

        var read = new DataStore(folder.Path).LoadReadOnly();

        Assert.Equal(("Acme", 1L), (Assert.Single(read.Applications).Company, read.Revision));
        Assert.Equal(files, Directory.GetFiles(folder.Path));
        Assert.Equal(bytes, File.ReadAllBytes(store.DatabasePath));
    }

    [Fact]
    public void LoadReadOnlyRefusesAMissingDatabaseOrAnotherSchemaVersion()
    {
        using var folder = new TempFolder();
        var store = new DataStore(folder.Path);
        Assert.Throws<FileNotFoundException>(() => store.LoadReadOnly());
        // A missing database makes the load throw, and the file is not created.
        Assert.False(File.Exists(store.DatabasePath));

        store.Load(out _);
        // Load created the database; rewriting schema_version in the metadata table to "2" must
        // make the read-only load refuse it.
        Scalar(store.DatabasePath, "UPDATE metadata SET value=$1 WHERE key=$2", "2", "schema_version");
        Assert.Throws<InvalidDataException>(() => store.LoadReadOnly());
    }

    [Fact]
    public void LoadImportsALegacyJsonFileOnce()
    {
        using var folder = new TempFolder();
        var store = new DataStore(folder.Path);
        var legacy = new StoreData();
        legacy.Applications.Add(new JobApplication { Company = "Legacy Co", PostingUrl = "https://jobs.example.com/7/" });
        // ExportBackup writes the legacy file in the JSON format that Load imports from the legacy
        // path.
        store.ExportBackup(legacy, store.LegacyJsonPath);

        var data = store.Load(out var message);

        // The import canonicalizes the URL, and the revision becomes 1.
        Assert.Equal("https://jobs.example.com/7", Assert.Single(data.Applications).CanonicalUrl);
        Assert.Equal(1, data.Revision);
        var backup = Assert.Single(Directory.GetFiles(folder.Path, "jobflow-crm-v1.migration-*.json"));
        // A migration copy of the legacy file is kept, and its path is named in the message.
        Assert.Contains(backup, message);
        var again = new DataStore(folder.Path).Load(out var secondMessage);
        // A second load reports nothing and adds no duplicate.
        Assert.Null(secondMessage);
        Assert.Single(again.Applications);
    }

    [Fact]
    public void DataFolderIsTheArgumentThenTheEnvironmentThenTheSettingsFileThenLocalData()
    {
        using var folder = new TempFolder();
        var settings = Path.Combine(AppContext.BaseDirectory, "jobflow.settings.json");
        // The settings file and the environment variable are shared by the whole process, so the
        // old value is put back in finally.
        var previous = Environment.GetEnvironmentVariable("JOBFLOW_DATA_DIR");
        try
        {
            File.WriteAllText(settings, """{"dataDirectory":"from-settings"}""");
            Environment.SetEnvironmentVariable("JOBFLOW_DATA_DIR", folder.File("from-env"));
            // An explicit folder beats the environment variable.
            Assert.Equal(folder.File("explicit"), new DataStore(folder.File("explicit")).DataFolder);
            Assert.Equal(folder.File("from-env"), new DataStore().DataFolder);
            Environment.SetEnvironmentVariable("JOBFLOW_DATA_DIR", null);
            // The settings path is relative and resolves against the application base directory.
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "from-settings"), new DataStore().DataFolder);
            File.Delete(settings);
            // With no argument, variable or settings file, the folder is "JobFlow CRM" under local
            // application data.
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JobFlow CRM"), new DataStore().DataFolder);
        }
        finally
        {
            Environment.SetEnvironmentVariable("JOBFLOW_DATA_DIR", previous);
            File.Delete(settings);
        }
    }

    [Fact]
    public void ExportBackupRoundTripsThroughReadImport()
    {
        using var folder = new TempFolder();
        var store = new DataStore(folder.Path);
        // Revision 3 checks that the backup carries the store revision through.
        var data = new StoreData { Revision = 3 };
        var application = new JobApplication { Company = "Acme", Status = "Applied" };
        application.Notes.Add(new NoteEntry { Text = "Called the recruiter." });
        data.Applications.Add(application);

        store.ExportBackup(data, folder.File("backup.json"));
        var read = store.ReadImport(folder.File("backup.json"));

        var imported = Assert.Single(read.Applications);
        Assert.Equal((3L, application.Id, "Applied"), (read.Revision, imported.Id, imported.Status));
        Assert.Equal("Called the recruiter.", Assert.Single(imported.Notes).Text);
        File.WriteAllText(folder.File("backup.json"), "null");
        // A file holding only JSON null is refused rather than read as an empty store.
        Assert.Throws<InvalidDataException>(() => store.ReadImport(folder.File("backup.json")));
    }

    [Fact]
    public void ExportCsvQuotesGuardsFormulasAndFormatsDates()
    {
        using var folder = new TempFolder();
        // Each value trips one CSV rule: a leading "=", a comma and quotes, a time of day, leading
        // spaces before "+", and a line break.
        var application = new JobApplication
        {
            Company = "=SUM(A1)",
            JobTitle = "Engineer, \"Senior\"",
            DateFound = new DateTime(2026, 3, 4, 15, 30, 0),
            Tags = "  +tag",
            GeneralNotes = "line one\r\nline two"
        };

        new DataStore(folder.Path).ExportCsv(new[] { application }, folder.File("out.csv"));

        // The file starts with the UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(folder.File("out.csv"))[..3]);
        var lines = File.ReadAllLines(folder.File("out.csv"));
        // Each character of the line break in the notes becomes a space, so the record stays on
        // one line: header plus one row.
        Assert.Equal(2, lines.Length);
        Assert.Equal("Company,Job Title,Status,Review State,Origin,Outreach Stage,Priority,Location,Work Mode,Source,Posting URL,Date Found,Date Applied,Next Action,Next Action Date,Contact,Contact Email,Tags,Notes", lines[0]);
        // Every field is quoted, inner quotes are doubled, and a leading "=" gets an apostrophe in
        // front.
        Assert.StartsWith("\"'=SUM(A1)\",\"Engineer, \"\"Senior\"\"\",\"Saved\",", lines[1]);
        // Dates are written as yyyy-MM-dd without the time, and the unset Date Applied is empty.
        Assert.Contains(",\"2026-03-04\",\"\",", lines[1]);
        // The apostrophe also guards a "+" behind leading spaces, and those spaces are kept.
        Assert.EndsWith(",\"'  +tag\",\"line one  line two\"", lines[1]);
    }
}

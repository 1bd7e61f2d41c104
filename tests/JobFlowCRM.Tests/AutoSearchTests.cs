/*
 * Checks the auto-search profile store, each test on its own TempFolder and a fresh
 * AutoSearchStore. The tests cover Save's validation and revision counting, the one-time
 * EnabledAtUtc stamp, resume import and clearing, and reading the status file. The .docx and .pdf
 * inputs are built in code, with ZipFile and PdfPig, so no fixture files are needed.
 */
using System.IO.Compression;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace JobFlowCRM.Tests;

public sealed class AutoSearchTests
{
    private const string ResumeText = "Senior engineer with ten years of C# and SQL.";

    /// <summary>
    /// Smallest profile that passes validation while enabled; each call returns a new instance, so
    /// a test can change it freely.
    /// </summary>
    private static AutoSearchProfile CompleteProfile() => new()
    {
        Enabled = true,
        PlanUsageConfirmed = true,
        ResumeFileName = "resume.txt",
        ResumeText = ResumeText,
        ModelId = "model-1",
        Criteria = new SearchCriteria { RoleTitles = "Engineer" },
        Schedule = new SearchSchedule { TimeZoneId = "UTC" }
    };

    [Fact]
    public void SaveRefusesAnIncompleteEnabledProfileAndKeepsAPartialDisabledOne()
    {
        using var folder = new TempFolder();
        var store = new AutoSearchStore(folder.Path);

        // An enabled profile with nothing filled in and a posting count of 0 must fail. The
        // messages are joined by newlines, so counting lines pins that five rules fire.
        var error = Assert.Throws<ArgumentException>(() => store.Save(new AutoSearchProfile { Enabled = true, Schedule = new SearchSchedule { PostingCount = 0 } }));
        Assert.Equal(5, error.Message.Split('\n').Length);
        Assert.Contains("Enter at least one role title.", error.Message);
        // A refused save must not create the profile file.
        Assert.False(File.Exists(store.ProfilePath));

        var partial = new AutoSearchProfile { Criteria = new SearchCriteria { RoleTitles = "Engineer" } };
        store.Save(partial);
        // Saving the same disabled profile twice leaves Revision at 2, so each save adds one.
        store.Save(partial);
        var loaded = store.Load();
        Assert.Equal((2L, "Engineer"), (loaded.Revision, loaded.Criteria.RoleTitles));
        // A disabled profile gets no enabled timestamp.
        Assert.Null(loaded.EnabledAtUtc);
    }

    [Fact]
    public void SaveStampsEnablingOnceAndValidationCatchesEachRule()
    {
        using var folder = new TempFolder();
        var store = new AutoSearchStore(folder.Path);
        store.Save(CompleteProfile());
        // The first enabled save sets EnabledAtUtc; the second save below must keep that value.
        var enabledAt = store.Load().EnabledAtUtc;
        Assert.NotNull(enabledAt);
        store.Save(CompleteProfile());
        Assert.Equal(enabledAt, store.Load().EnabledAtUtc);

        // A 100,001-character resume is refused even though this profile is not enabled.
        Assert.Throws<ArgumentException>(() => store.Save(new AutoSearchProfile { ResumeText = new string('x', 100_001) }));
        // Negative pay, currency "US", pay period "Weekly" and work mode "Anywhere" each add one
        // message, four in all.
        Assert.Equal(4, new SearchCriteria { RoleTitles = "Engineer", MinimumPay = -1, Currency = "US", PayPeriod = "Weekly", WorkMode = "Anywhere" }.Validate().Count);
        var profile = CompleteProfile();
        profile.Criteria = null!;
        profile.Schedule = null!;
        // Null criteria and schedule give these two messages in this order rather than failing on
        // a null.
        Assert.Equal(new[] { "Define search criteria.", "Define a search schedule." }, profile.Validate());
    }

    [Fact]
    public void ImportResumeReadsTextAndClearResumeRemovesIt()
    {
        using var folder = new TempFolder();
        var store = new AutoSearchStore(folder.Path);
        // The padding and trailing newline check that the imported text is trimmed.
        File.WriteAllText(folder.File("resume.md"), "  " + ResumeText + "\n");

        var resume = store.ImportResume(folder.File("resume.md"));

        Assert.Equal(("resume.md", ResumeText), (resume.FileName, resume.Text));
        // Import keeps a copy in the resume folder under a resume-* name with the original
        // extension.
        Assert.Single(Directory.GetFiles(Path.Combine(store.DataFolder, "resume"), "resume-*.md"));
        var profile = CompleteProfile();
        store.Save(profile);
        // ClearResume empties the name and text, switches Enabled off and deletes the copied file.
        store.ClearResume();
        var cleared = store.Load();
        Assert.Equal(("", "", false), (cleared.ResumeFileName, cleared.ResumeText, cleared.Enabled));
        Assert.Empty(Directory.GetFiles(Path.Combine(store.DataFolder, "resume")));
    }

    [Fact]
    public void ImportResumeReadsDocxAndPdf()
    {
        using var folder = new TempFolder();
        var store = new AutoSearchStore(folder.Path);
        // The docx holds only word/document.xml. Runs in one paragraph join with nothing between
        // them, and paragraphs are separated by Environment.NewLine, as the assertion below
        // expects.
        using (var archive = ZipFile.Open(folder.File("resume.docx"), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("word/document.xml").Open()))
            writer.Write("""<w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body><w:p><w:r><w:t>Senior engineer, </w:t></w:r><w:r><w:t>ten years</w:t></w:r></w:p><w:p><w:r><w:t>C# and SQL</w:t></w:r></w:p></w:body></w:document>""");
        // One A4 page with the resume sentence in Helvetica at 12 points.
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(PageSize.A4).AddText(ResumeText, 12, new PdfPoint(50, 700), font);
        File.WriteAllBytes(folder.File("resume.pdf"), builder.Build());

        Assert.Equal("Senior engineer, ten years" + Environment.NewLine + "C# and SQL", store.ImportResume(folder.File("resume.docx")).Text);
        Assert.Equal(ResumeText, store.ImportResume(folder.File("resume.pdf")).Text);
    }

    [Fact]
    public void ImportResumeRefusesMissingUnknownShortAndUnreadableFiles()
    {
        using var folder = new TempFolder();
        var store = new AutoSearchStore(folder.Path);
        File.WriteAllText(folder.File("resume.rtf"), ResumeText);
        File.WriteAllText(folder.File("short.txt"), "Engineer");
        File.WriteAllBytes(folder.File("broken.docx"), new byte[] { 1, 2, 3 });

        // Each failure has its own exception: a missing file, the unsupported .rtf extension, text
        // that is too short, and a .docx that is not a zip archive.
        Assert.Throws<FileNotFoundException>(() => store.ImportResume(folder.File("missing.txt")));
        Assert.Throws<ArgumentException>(() => store.ImportResume(folder.File("resume.rtf")));
        Assert.Throws<InvalidDataException>(() => store.ImportResume(folder.File("short.txt")));
        Assert.Throws<InvalidDataException>(() => store.ImportResume(folder.File("broken.docx")));
        // None of the failed imports leaves a resume folder behind.
        Assert.False(Directory.Exists(Path.Combine(store.DataFolder, "resume")));
    }

    [Fact]
    public void LoadStatusReadsTheStatusFileOrGivesTheDefault()
    {
        using var folder = new TempFolder();
        var store = new AutoSearchStore(folder.Path);
        // With no status file, the store returns an empty default instead of throwing.
        Assert.Equal(("", 0), (store.LoadStatus().LastMessage, store.LoadStatus().History.Count));

        // Camel-case JSON keys map onto the status properties.
        File.WriteAllText(store.StatusPath, """{"lastMessage":"Added 2 jobs.","lastAddedCount":2,"history":[{"succeeded":true,"countAdded":2}]}""");
        var status = store.LoadStatus();
        Assert.Equal(("Added 2 jobs.", 2, 2), (status.LastMessage, status.LastAddedCount, Assert.Single(status.History).CountAdded));

        File.WriteAllText(store.StatusPath, "{not json");
        // Malformed JSON comes out as InvalidDataException.
        Assert.Throws<InvalidDataException>(() => store.LoadStatus());
    }
}

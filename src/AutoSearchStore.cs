/*
 * Keeps the auto-search profile and the latest run status as indented camel-case JSON files in one
 * data folder, and copies imported resumes into a resume subfolder. Each profile or status read or
 * write runs inside WithFileLock, which holds one exclusive lock file per area so separate
 * processes take turns. Every JSON write goes through WriteAtomic, and Read turns malformed JSON
 * into an InvalidDataException naming the file. ImportResume extracts text before taking the
 * profile lock and does not write the profile itself.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.IO.Compression;
namespace JobFlowCRM;
/// <summary>Persists the auto-search setup, imported resume and run status with a revision counter under file locks.</summary>
public sealed class AutoSearchStore
{
    public const int MaximumResumeCharacters = 100000;
    /// <summary>
    /// Ten mebibytes, checked against the size on disk before any parsing.
    /// </summary>
    public const long MaximumResumeBytes = 10 * 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    public string DataFolder { get; }
    public string ProfilePath => Path.Combine(DataFolder, "auto-search.json");
    public string StatusPath => Path.Combine(DataFolder, "auto-search-status.json");
    public AutoSearchStore(string dataFolder) => DataFolder = Path.GetFullPath(dataFolder);

    public AutoSearchProfile Load() => WithFileLock("profile",
        () => Read<AutoSearchProfile>(ProfilePath) ?? new AutoSearchProfile());
    /// <summary>
    /// Revision and EnabledAtUtc on the passed object are overwritten from the stored file; only
    /// enabled profiles must pass Validate, while disabled ones are just length-checked. Example: a
    /// stored revision of 4 makes this save 5, and the first save is 1.
    /// </summary>
    public void Save(AutoSearchProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        WithFileLock("profile", () =>
        {
            profile.Criteria ??= new();
            profile.Schedule ??= new();
            if (profile.Enabled)
            {
                var validation = profile.Validate();
                if (validation.Count > 0) throw new ArgumentException(string.Join("\n", validation));
            }
            else if (profile.ResumeText.Length > MaximumResumeCharacters)
                throw new ArgumentException("Resume text exceeds 100,000 characters.");
            var current = Read<AutoSearchProfile>(ProfilePath);
            profile.Revision = (current?.Revision ?? 0) + 1;
            // Reset to now only on a switch from not enabled to enabled; otherwise the stored time
            // is kept, even after disabling.
            profile.EnabledAtUtc = profile.Enabled && current?.Enabled != true ? DateTimeOffset.UtcNow : current?.EnabledAtUtc ?? profile.EnabledAtUtc;
            WriteAtomic(ProfilePath, profile);
            return 0;
        });
    }

    public ResumeDocument ImportResume(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("The resume file was not found.", path);
        if (info.Length is < 1 or > MaximumResumeBytes) throw new ArgumentException("Choose a resume between 1 byte and 10 MB.");
        var extension = info.Extension.ToLowerInvariant();
        string text;
        try
        {
            text = extension switch
            {
                ".txt" or ".md" => ReadText(path),
                ".docx" => ReadDocx(path),
                ".pdf" => ReadPdf(path),
                _ => throw new ArgumentException("Choose a PDF, DOCX, TXT, or Markdown resume.")
            };
        }
        // Errors that the readers in this class throw keep their own message; library failures get the general one.
        catch (Exception ex) when (ex is not ArgumentException and not FileNotFoundException and not UnauthorizedAccessException && ex.TargetSite?.DeclaringType != typeof(AutoSearchStore))
        {
            throw new InvalidDataException("Unable to read this resume. Upload an unencrypted PDF, DOCX, or text file.", ex);
        }
        // NUL characters are stripped before the 20-character minimum, so a file of NULs and
        // whitespace counts as empty.
        text = text.Replace("\0", "").Trim();
        if (text.Length < 20) throw new InvalidDataException("No resume text was found. Upload a PDF with selectable text, DOCX, or text file.");
        if (text.Length > MaximumResumeCharacters) throw new InvalidDataException("Resume text exceeds 100,000 characters.");
        return WithFileLock("profile", () =>
        {
            var folder = Path.Combine(DataFolder, "resume");
            Directory.CreateDirectory(folder);
            // Naming the copy by the SHA-256 of its bytes makes re-importing identical content
            // reuse one file, while different resumes coexist until ClearResume.
            var resumeHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
            var target = Path.Combine(folder, "resume-" + resumeHash + extension);
            // Skipped when the chosen file already is the stored copy, so re-importing it does no
            // work.
            if (!Path.GetFullPath(path).Equals(target, StringComparison.OrdinalIgnoreCase))
            {
                var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // Copy-then-move means the target only appears complete; the finally removes the
                // temporary file if either step fails.
                try { File.Copy(path, temp); File.Move(temp, target, true); } finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            return new ResumeDocument { FileName = info.Name, Text = text };
        });
    }
    /// <summary>
    /// Also disables the profile and bumps its revision, writes it, then deletes every file in the
    /// resume folder whose name starts with "resume".
    /// </summary>
    public void ClearResume() => WithFileLock("profile", () =>
    {
        var profile = Read<AutoSearchProfile>(ProfilePath) ?? new();
        profile.ResumeFileName = ""; profile.ResumeText = ""; profile.Enabled = false; profile.Revision++;
        WriteAtomic(ProfilePath, profile);
        var folder = Path.Combine(DataFolder, "resume");
        if (Directory.Exists(folder)) foreach (var file in Directory.EnumerateFiles(folder, "resume*")) File.Delete(file);
        return 0;
    });
    public SearchRunStatus LoadStatus() => WithFileLock("status",
        () => Read<SearchRunStatus>(StatusPath) ?? new SearchRunStatus());
    internal void SaveStatus(SearchRunStatus status)
        => WithFileLock("status", () => { WriteAtomic(StatusPath, status); return 0; });
    /// <summary>
    /// Returns null instead of waiting when the lock is held; the caller owns the stream, and the
    /// lock lasts until disposal.
    /// </summary>
    internal FileStream? TryAcquireRunLock()
    {
        Directory.CreateDirectory(DataFolder);
        try { return new FileStream(Path.Combine(DataFolder, "auto-search-run.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return null; }
    }
    /// <summary>Cross-process lock protects profile and status updates.</summary>
    private T WithFileLock<T>(string name, Func<T> action)
    {
        Directory.CreateDirectory(DataFolder);
        // The lock file stays on disk; only the open FileShare.None handle excludes others until
        // action returns.
        using var fileLock = OpenLock(Path.Combine(DataFolder, "auto-search-" + name + ".lock"));
        return action();
    }
    private static FileStream OpenLock(string path)
    {
        // Retries every 25 ms; from attempt 100 the filter stops matching, so the 101st failure
        // throws.
        for (var attempt = 0; ; attempt++)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 100) { Thread.Sleep(25); }
        }
    }
    private static T? Read<T>(string path) where T : class
    {
        if (!File.Exists(path)) return null;
        // A missing file yields null so callers build defaults; a file holding JSON null is
        // treated as corrupt like malformed JSON.
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) ?? throw new JsonException("Empty file."); }
        catch (JsonException ex) { throw new InvalidDataException("Search settings could not be read. Restore the file or save the setup again: " + Path.GetFileName(path), ex); }
    }
    private static void WriteAtomic<T>(string path, T value)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, JsonSerializer.Serialize(value, JsonOptions), new UTF8Encoding(false)); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    private const string WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// Honors a byte order mark, and otherwise reads UTF-8 that throws on invalid bytes rather than
    /// substituting characters.
    /// </summary>
    private static string ReadText(string path) { using var reader = new StreamReader(path, new UTF8Encoding(false, true), true); return reader.ReadToEnd(); }
    private static string ReadDocx(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        var entry = archive.GetEntry("word/document.xml") ?? throw new InvalidDataException("The DOCX document is missing its text.");
        // Checks the entry's declared uncompressed size, and the reader settings cap characters
        // again while parsing; DTDs are rejected outright.
        if (entry.Length > 20L * 1024 * 1024) throw new InvalidDataException("The DOCX content is too large.");
        using var xml = entry.Open();
        using var reader = XmlReader.Create(xml, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, MaxCharactersInDocument = 20L * 1024 * 1024 });
        var document = XDocument.Load(reader);
        XNamespace w = WordNamespace;
        // Each w:p paragraph, tables included, becomes one line of its concatenated w:t runs; tabs
        // and breaks contribute nothing.
        return string.Join(Environment.NewLine, document.Descendants(w + "p").Select(p => string.Concat(p.Descendants(w + "t").Select(t => t.Value))));
    }
    private static string ReadPdf(string path)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(path);
        if (document.NumberOfPages > 100) throw new InvalidDataException("Choose a resume with 100 pages or fewer.");
        var text = new StringBuilder();
        foreach (var page in document.GetPages())
        {
            text.AppendLine(UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page));
            // Checked after each page so an oversized PDF stops early; the limit applies again
            // after trimming in ImportResume.
            if (text.Length > MaximumResumeCharacters) throw new InvalidDataException("Resume text exceeds 100,000 characters.");
        }
        return text.ToString();
    }
}

/*
 * Keeps a job-application list in a SQLite database and moves it between the database, in-memory
 * StoreData snapshots, JSON backups and CSV exports. The first Load, Save or shared-connection
 * request creates the schema and may import a legacy JSON file. Load records a baseline copy, and
 * Save merges three ways: the database as it is now, that baseline, and the caller's edits, then
 * writes only rows that differ. A global revision counter in the metadata table advances once per
 * saving call that writes. HasExternalChanges compares that counter with the revision this
 * instance last accepted.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
namespace JobFlowCRM;
public sealed class DataStore
{
 /// <summary>
 /// ValidateReadableSchema checks the stored version against this constant, but CreateSchema
 /// inserts the literal '1', so both must change together.
 /// </summary>
 public const int SchemaVersion=1;
 /// <summary>
 /// Serializes Load, Save, LoadReadOnly and HasExternalChanges within this instance only; other
 /// connections and processes are held off by SQLite locking and the busy timeout.
 /// </summary>
 private readonly object _gate=new();
 /// <summary>
 /// Used for the user-facing JSON files (automatic backup, export, import, legacy migration):
 /// indented output and case-insensitive property names on read.
 /// </summary>
 private readonly JsonSerializerOptions _jsonOptions=new(){WriteIndented=true,PropertyNameCaseInsensitive=true};
 /// <summary>
 /// CloneJsonOptions drives deep copies and JSON equality checks, and IgnoreCycles drops
 /// back-references. _baseline is the caller's snapshot as of the last Load or Save and is the
 /// merge base. _initializationMessage is handed out once by the next Load. _scanDefaultLegacy is
 /// true only when no folder reached the constructor.
 /// </summary>
 private static readonly JsonSerializerOptions CloneJsonOptions=new(){PropertyNameCaseInsensitive=true,ReferenceHandler=ReferenceHandler.IgnoreCycles}; private StoreData? _baseline; private bool _initialized; private string? _initializationMessage; private readonly bool _scanDefaultLegacy;
 public string DataFolder { get; }
 public string DatabasePath=>Path.Combine(DataFolder,"jobflow.db");
 public string DataPath=>DatabasePath;
 public string LegacyJsonPath=>Path.Combine(DataFolder,"jobflow-crm-v1.json");
 public string BackupPath=>Path.Combine(DataFolder,"jobflow-crm-v1.backup.json");
 /// <summary>
 /// The global revision this instance has accepted. After a save that met external changes it stays
 /// at the older base revision, so HasExternalChanges keeps reporting the gap.
 /// </summary>
 public long Revision { get; private set; }
 public long KnownRevision=>Revision;
 /// <summary>
 /// The flag is taken from the raw argument, so an environment variable or settings file that moves
 /// the folder still allows the default folder to be scanned for a legacy file.
 /// </summary>
 public DataStore(string? dataFolder=null){_scanDefaultLegacy=string.IsNullOrWhiteSpace(dataFolder);DataFolder=ResolveDataFolder(dataFolder);}
 /// <summary>
 /// Reads without a transaction, clones the result as the merge baseline, and returns the migration
 /// message at most once, because it is cleared here.
 /// </summary>
 public StoreData Load(out string? recoveryMessage){lock(_gate){EnsureInitialized();using var connection=OpenConnection();var data=ReadSnapshot(connection,null);Revision=data.Revision;_baseline=CloneStore(data);recoveryMessage=_initializationMessage;_initializationMessage=null;return data;}}
 public StoreData Reload(out string? recoveryMessage){return Load(out recoveryMessage);}
 /// <summary>
 /// Never creates or migrates anything. It opens the existing file read-only, and one deferred
 /// transaction keeps the metadata and every child-table SELECT on the same snapshot. It updates
 /// Revision but not _baseline, so a later Save still merges against the last Load.
 /// </summary>
 public StoreData LoadReadOnly()
 {lock(_gate)
   {
    // A read-only open cannot create the file, so a missing database is reported here with its
    // path instead of as a SQLite error.
    if(!File.Exists(DatabasePath)) throw new FileNotFoundException("The JobFlow database does not exist. Open JobFlow CRM once before using read-only commands.",DatabasePath);
    using var connection=OpenReadOnlyConnection();using var transaction=connection.BeginTransaction(deferred:true);
    ValidateReadableSchema(connection,transaction);
    var data=ReadSnapshot(connection,transaction);transaction.Commit();Revision=data.Revision;return data;
   }
 }
 /// <summary>
 /// Returns true after a save that met external changes, because Revision was left at the base
 /// revision while the database moved past it.
 /// </summary>
 public bool HasExternalChanges(){lock(_gate){EnsureInitialized();using var connection=OpenConnection();return ReadRevision(connection,null)>Revision;}}
 /// <summary>
 /// Reads the current rows inside the write transaction and merges with the baseline. The pre-save
 /// state goes to the automatic backup only when rows change. The revision is bumped once however
 /// many rows changed. Example: baseline at 5 and database at 5 gives revision 6. If another writer
 /// had reached 7, the commit gives 8, but Revision and the baseline's revision stay 5, so
 /// HasExternalChanges returns true.
 /// </summary>
 public void Save(StoreData data){ArgumentNullException.ThrowIfNull(data);lock(_gate){EnsureInitialized();Normalize(data);using var connection=OpenConnection();using var transaction=connection.BeginTransaction();var current=ReadSnapshot(connection,transaction);var baseRevision=_baseline?.Revision??Revision;var externalConflict=current.Revision>baseRevision;var merged=MergeSnapshots(current,_baseline,data);var changed=ApplySnapshotChanges(connection,transaction,current,merged,"desktop");if(changed)WriteAutomaticBackup(current);var revision=changed?IncrementRevision(connection,transaction):ReadRevision(connection,transaction);
 // In-memory state is updated only after this commit; an exception earlier disposes the
 // transaction and leaves Revision and _baseline as they were.
 transaction.Commit();
 data.Revision=revision;
 // Copies the new row versions back onto the caller's objects, so the next merge compares against
 // versions that match the database.
 var mergedById=merged.Applications.ToDictionary(a=>a.Id);
 foreach(var item in data.Applications)if(mergedById.TryGetValue(item.Id,out var savedItem))item.RowVersion=savedItem.RowVersion;
 // The new baseline is the caller's data, not the merged result, so external edits merged into the
 // database appear in memory only after a reload.
 Revision=externalConflict?baseRevision:revision;_baseline=CloneStore(data);if(externalConflict)_baseline.Revision=baseRevision;}}
 /// <summary>
 /// Writes the given snapshot, not the database contents, as UTF-8 without a byte order mark,
 /// replacing any existing file.
 /// </summary>
 public void ExportBackup(StoreData data,string destinationPath)
 {var json=JsonSerializer.Serialize(data,_jsonOptions);File.WriteAllText(destinationPath,json,new UTF8Encoding(false));}
 /// <summary>
 /// Only parses and normalizes; nothing is written to the database until the caller saves the
 /// result.
 /// </summary>
 public StoreData ReadImport(string sourcePath)
 {var json=File.ReadAllText(sourcePath,Encoding.UTF8);var data=JsonSerializer.Deserialize<StoreData>(json,_jsonOptions)??throw new InvalidDataException("The backup is empty or invalid.");return Normalize(data);}
 /// <summary>
 /// Writes 19 columns in header order, with dates as yyyy-MM-dd and every field passed through
 /// EscapeCsv. The UTF-8 encoding here writes a byte order mark.
 /// </summary>
 public void ExportCsv(IEnumerable<JobApplication> applications,string destinationPath)
 {var header="Company,Job Title,Status,Review State,Origin,Outreach Stage,Priority,Location,Work Mode,Source,Posting URL,Date Found,Date Applied,Next Action,Next Action Date,Contact,Contact Email,Tags,Notes";var rows=applications.Select(a=>string.Join(',',EscapeCsv(a.Company),EscapeCsv(a.JobTitle),EscapeCsv(a.Status),EscapeCsv(a.ReviewState),EscapeCsv(a.Origin),EscapeCsv(a.OutreachStage),EscapeCsv(a.Priority),EscapeCsv(a.Location),EscapeCsv(a.WorkMode),EscapeCsv(a.Source),EscapeCsv(a.PostingUrl),EscapeCsv(a.DateFound?.ToString("yyyy-MM-dd")),EscapeCsv(a.DateApplied?.ToString("yyyy-MM-dd")),EscapeCsv(a.NextAction),EscapeCsv(a.NextActionDate?.ToString("yyyy-MM-dd")),EscapeCsv(a.ContactName),EscapeCsv(a.ContactEmail),EscapeCsv(a.Tags),EscapeCsv(a.GeneralNotes)));File.WriteAllLines(destinationPath,new[]{header}.Concat(rows),new UTF8Encoding(true));}

 /// <summary>
 /// The caller owns and must dispose the returned connection; initialization is ensured first so
 /// the schema exists.
 /// </summary>
 internal SqliteConnection OpenSharedConnection(){EnsureInitialized();return OpenConnection();}
 /// <summary>
 /// The flag is set only after schema creation and migration both succeed, so a failure is retried
 /// on the next call.
 /// </summary>
 private void EnsureInitialized(){if(_initialized)return;Directory.CreateDirectory(DataFolder);using var connection=OpenConnection();CreateSchema(connection);MigrateLegacyJsonIfNeeded(connection);_initialized=true;}
 private SqliteConnection OpenConnection(){var connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=DatabasePath,Mode=SqliteOpenMode.ReadWriteCreate,Cache=SqliteCacheMode.Shared,Pooling=true,DefaultTimeout=10}.ToString());connection.Open();using var pragma=connection.CreateCommand();pragma.CommandText="PRAGMA foreign_keys=ON; PRAGMA journal_mode=DELETE; PRAGMA synchronous=FULL; PRAGMA busy_timeout=10000;";pragma.ExecuteNonQuery();return connection;}
 private SqliteConnection OpenReadOnlyConnection(){var connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=DatabasePath,Mode=SqliteOpenMode.ReadOnly,Cache=SqliteCacheMode.Private,Pooling=false,DefaultTimeout=10}.ToString());connection.Open();return connection;}
 /// <summary>
 /// A missing metadata table raises SqliteException and becomes InvalidDataException. A missing row
 /// makes ExecuteScalar return null, which fails the parse. The InvalidDataExceptions thrown inside
 /// the try pass through, because only SqliteException is caught.
 /// </summary>
 private static void ValidateReadableSchema(SqliteConnection connection,SqliteTransaction? transaction)
 {try
   {
    using var cmd=connection.CreateCommand();cmd.Transaction=transaction;
    cmd.CommandText="SELECT value FROM metadata WHERE key='schema_version'";
    if(!int.TryParse(cmd.ExecuteScalar()?.ToString(),NumberStyles.Integer,CultureInfo.InvariantCulture,out var actualVersion))throw new InvalidDataException("The JobFlow database schema metadata is missing.");
    if(actualVersion!=SchemaVersion)throw new InvalidDataException($"Unsupported JobFlow database schema version {actualVersion}; expected {SchemaVersion}.");
   }
 catch(SqliteException error){throw new InvalidDataException("The JobFlow database is not initialized or its schema cannot be read.",error);}
 }
 /// <summary>
 /// Every statement is idempotent, so it runs on each initialization; INSERT OR IGNORE keeps an
 /// existing schema_version and global_revision.
 /// </summary>
 private static void CreateSchema(SqliteConnection connection){
 // The unique indexes are partial and apply only to rows whose origin is 'agent'. Two manual rows
 // may share a URL, while a second agent row with the same canonical URL, or the same source and
 // external id with source compared in lower case, fails the insert.
 using var cmd=connection.CreateCommand();cmd.CommandText="""
CREATE TABLE IF NOT EXISTS metadata(key TEXT PRIMARY KEY, value TEXT NOT NULL);
INSERT OR IGNORE INTO metadata(key,value) VALUES('schema_version','1'),('global_revision','0');
CREATE TABLE IF NOT EXISTS applications(
  id TEXT PRIMARY KEY, company TEXT NOT NULL, job_title TEXT NOT NULL,
  posting_url TEXT NOT NULL DEFAULT '', location TEXT NOT NULL DEFAULT '',
  work_mode TEXT NOT NULL DEFAULT 'Not specified', source TEXT NOT NULL DEFAULT '',
  salary TEXT NOT NULL DEFAULT '', description TEXT NOT NULL DEFAULT '', tags TEXT NOT NULL DEFAULT '',
  status TEXT NOT NULL DEFAULT 'Saved', outreach_stage TEXT NOT NULL DEFAULT 'Not started',
  priority TEXT NOT NULL DEFAULT 'Normal', next_action TEXT NOT NULL DEFAULT '',
  contact_name TEXT NOT NULL DEFAULT '', contact_role TEXT NOT NULL DEFAULT '',
  contact_email TEXT NOT NULL DEFAULT '', contact_linked_in TEXT NOT NULL DEFAULT '',
  general_notes TEXT NOT NULL DEFAULT '', date_found TEXT NULL, date_applied TEXT NULL,
  deadline TEXT NULL, next_action_date TEXT NULL, is_archived INTEGER NOT NULL DEFAULT 0,
  created_at TEXT NOT NULL, updated_at TEXT NOT NULL, review_state TEXT NOT NULL DEFAULT 'Reviewed',
  origin TEXT NOT NULL DEFAULT 'Manual', discovered_by TEXT NOT NULL DEFAULT '',
  first_seen_at TEXT NULL, last_seen_at TEXT NULL, source_external_id TEXT NOT NULL DEFAULT '',
  canonical_url TEXT NOT NULL DEFAULT '', posting_state TEXT NOT NULL DEFAULT 'Active',
  search_query TEXT NOT NULL DEFAULT '', agent_run_id TEXT NOT NULL DEFAULT '',
  weak_fingerprint TEXT NOT NULL DEFAULT '', row_version INTEGER NOT NULL DEFAULT 1
);
DROP INDEX IF EXISTS ux_app_source_external;
DROP INDEX IF EXISTS ux_app_canonical_url;
CREATE UNIQUE INDEX IF NOT EXISTS ux_agent_source_external ON applications(lower(source),source_external_id)
  WHERE source<>'' AND source_external_id<>'' AND lower(origin)='agent';
CREATE UNIQUE INDEX IF NOT EXISTS ux_agent_canonical_url ON applications(canonical_url)
  WHERE canonical_url<>'' AND lower(origin)='agent';
CREATE INDEX IF NOT EXISTS ix_app_weak_fingerprint ON applications(weak_fingerprint);
CREATE TABLE IF NOT EXISTS notes(
  id TEXT PRIMARY KEY, application_id TEXT NOT NULL REFERENCES applications(id) ON DELETE CASCADE,
  ordinal INTEGER NOT NULL, created_at TEXT NOT NULL, text TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS outreach_attempts(
  id TEXT PRIMARY KEY, application_id TEXT NOT NULL REFERENCES applications(id) ON DELETE CASCADE,
  ordinal INTEGER NOT NULL, contact TEXT NOT NULL, channel TEXT NOT NULL, type TEXT NOT NULL,
  outcome TEXT NOT NULL, attempted_at TEXT NOT NULL, follow_up_at TEXT NULL, notes TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS activities(
  id TEXT PRIMARY KEY, application_id TEXT NOT NULL REFERENCES applications(id) ON DELETE CASCADE,
  ordinal INTEGER NOT NULL, occurred_at TEXT NOT NULL, kind TEXT NOT NULL, description TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS ingest_runs(
  run_id TEXT PRIMARY KEY, actor TEXT NOT NULL, started_at TEXT NOT NULL, completed_at TEXT NULL,
  input_count INTEGER NOT NULL DEFAULT 0, created_count INTEGER NOT NULL DEFAULT 0,
  updated_count INTEGER NOT NULL DEFAULT 0, duplicate_count INTEGER NOT NULL DEFAULT 0,
  invalid_count INTEGER NOT NULL DEFAULT 0, dry_run INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS ingest_requests(
  request_id TEXT PRIMARY KEY, application_id TEXT NULL REFERENCES applications(id) ON DELETE SET NULL,
  run_id TEXT NOT NULL, actor TEXT NOT NULL, outcome TEXT NOT NULL, created_at TEXT NOT NULL, result_json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS discoveries(
  id INTEGER PRIMARY KEY AUTOINCREMENT, application_id TEXT NULL REFERENCES applications(id) ON DELETE SET NULL,
  run_id TEXT NOT NULL, request_id TEXT NOT NULL, source TEXT NOT NULL,
  source_external_id TEXT NOT NULL, canonical_url TEXT NOT NULL, search_query TEXT NOT NULL,
  discovered_at TEXT NOT NULL, outcome TEXT NOT NULL, payload_json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS change_log(
  id INTEGER PRIMARY KEY AUTOINCREMENT, application_id TEXT NULL REFERENCES applications(id) ON DELETE SET NULL,
  actor TEXT NOT NULL, operation TEXT NOT NULL, changed_at TEXT NOT NULL,
  revision INTEGER NOT NULL, details_json TEXT NOT NULL);
""";cmd.ExecuteNonQuery();}
 /// <summary>
 /// A stored legacy_migration_complete key, whatever its value, skips the whole import.
 /// </summary>
 private void MigrateLegacyJsonIfNeeded(SqliteConnection connection){using var tx=connection.BeginTransaction();using(var check=connection.CreateCommand()){check.Transaction=tx;check.CommandText="SELECT value FROM metadata WHERE key='legacy_migration_complete'";if(check.ExecuteScalar()!=null){tx.Commit();return;}}
 // Candidates are the data folder's own legacy file and, when the default location may be scanned,
 // the same file name in the default local folder.
 var legacyPaths=new List<string>{LegacyJsonPath};var defaultLegacyPath=Path.Combine(DefaultLocalDataFolder(),"jobflow-crm-v1.json");
 // The case-insensitive check keeps the default path from being listed twice when the data folder
 // already is the default folder.
 if(_scanDefaultLegacy&&!legacyPaths.Contains(defaultLegacyPath,StringComparer.OrdinalIgnoreCase))legacyPaths.Add(defaultLegacyPath);
 // The first existing file wins, so the data folder's own legacy file takes precedence over the
 // default one.
 var legacyPath=legacyPaths.FirstOrDefault(File.Exists);
 // With an explicit folder and no file, no marker is written, so every later initialization checks
 // again. When scanning the default and nothing is found, the code falls through and writes the
 // marker.
 if(legacyPath is null&&!_scanDefaultLegacy)
 {
  tx.Commit();return;
 }
 // The copy is named from local time to the second and does not overwrite. A clash or any later
 // failure rolls the transaction back and leaves _initialized false.
 if(legacyPath is not null){var data=ReadLegacyFile(legacyPath);var backup=Path.Combine(DataFolder,$"jobflow-crm-v1.migration-{DateTime.Now:yyyyMMdd-HHmmss}.json");
  File.Copy(legacyPath,backup,false);
  // Rows are inserted with their file ids as primary keys, so a duplicate id, or agent rows that
  // clash on the unique indexes, abort the migration.
  foreach(var application in data.Applications){if(string.IsNullOrWhiteSpace(application.CanonicalUrl))application.CanonicalUrl=JobIngestionService.CanonicalizeUrl(application.PostingUrl);InsertApplication(connection,tx,application);}
  // The change log and revision bump happen only for a non-empty file, and the log is written
  // first so its revision column equals the new revision.
  if(data.Applications.Count>0){AddChangeLog(connection,tx,null,"migration","legacy_json_migrated",JsonSerializer.Serialize(new{source=legacyPath,count=data.Applications.Count}));IncrementRevision(connection,tx);
  _initializationMessage=$"JobFlow upgraded its data to the new shared database. A migration backup was saved at:\n{backup}";}}
 // The marker stores the local time of migration; the legacy file itself is left in place, and
 // this key keeps it from being imported again.
 using var complete=connection.CreateCommand();complete.Transaction=tx;complete.CommandText="INSERT OR REPLACE INTO metadata(key,value) VALUES('legacy_migration_complete',$value)";complete.Parameters.AddWithValue("$value",DbDate(DateTime.Now)); complete.ExecuteNonQuery();tx.Commit();}
 /// <summary>
 /// Writes to a temporary file and then moves it over the old backup, so an interrupted write
 /// leaves the previous backup whole. Only one generation is kept: the state just before the latest
 /// save that wrote rows.
 /// </summary>
 private void WriteAutomaticBackup(StoreData current){var temp=BackupPath+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(current,_jsonOptions),new UTF8Encoding(false));File.Move(temp,BackupPath,true);}
 private StoreData ReadLegacyFile(string path){var json=File.ReadAllText(path,Encoding.UTF8);return Normalize(JsonSerializer.Deserialize<StoreData>(json,_jsonOptions)??throw new InvalidDataException("The legacy data file is empty or invalid."));}
 /// <summary>
 /// The revision is read in the same transaction as the rows, so the snapshot and its revision
 /// agree.
 /// </summary>
 internal static StoreData ReadSnapshot(SqliteConnection connection,SqliteTransaction? transaction){var data=new StoreData{Revision=ReadRevision(connection,transaction)};
 // Rows are sorted by the stored round-trip date text, newest first when the stamps share the same
 // format and offset.
 using(var cmd=connection.CreateCommand()){cmd.Transaction=transaction;cmd.CommandText="SELECT * FROM applications ORDER BY updated_at DESC";using var r=cmd.ExecuteReader();while(r.Read())data.Applications.Add(ReadApplicationRow(r));}
 // Child rows are attached through this id map. Their ordinal order restores the list order that
 // ReplaceChildren wrote.
 var byId=data.Applications.ToDictionary(a=>a.Id);ReadNotes(connection,transaction,byId);ReadOutreach(connection,transaction,byId);ReadActivities(connection,transaction,byId);return Normalize(data);
 }
 /// <summary>
 /// A child whose parent is absent is skipped. An unparsable timestamp becomes the current local
 /// time, and a malformed id makes Guid.Parse throw.
 /// </summary>
 private static void ReadNotes(SqliteConnection connection,SqliteTransaction? transaction,Dictionary<Guid,JobApplication> byId){using var cmd=connection.CreateCommand();cmd.Transaction=transaction;cmd.CommandText="SELECT * FROM notes ORDER BY application_id,ordinal";using var r=cmd.ExecuteReader();while(r.Read()) if(byId.TryGetValue(Guid.Parse(S(r,"application_id")),out var a))a.Notes.Add(new NoteEntry{Id=Guid.Parse(S(r,"id")),CreatedAt=ParseDate(r,"created_at")??DateTime.Now,Text=S(r,"text")});}
 private static void ReadOutreach(SqliteConnection connection,SqliteTransaction? transaction,Dictionary<Guid,JobApplication> byId){using var cmd=connection.CreateCommand();cmd.Transaction=transaction;cmd.CommandText="SELECT * FROM outreach_attempts ORDER BY application_id,ordinal";using var r=cmd.ExecuteReader();while(r.Read()) if(byId.TryGetValue(Guid.Parse(S(r,"application_id")),out var a))a.OutreachAttempts.Add(new OutreachAttempt{Id=Guid.Parse(S(r,"id")),Contact=S(r,"contact"),Channel=S(r,"channel"),Type=S(r,"type"),Outcome=S(r,"outcome"),AttemptedAt=ParseDate(r,"attempted_at")??DateTime.Now,FollowUpAt=ParseDate(r,"follow_up_at"),Notes=S(r,"notes")});}
 private static void ReadActivities(SqliteConnection connection,SqliteTransaction? transaction,Dictionary<Guid,JobApplication> byId){using var cmd=connection.CreateCommand();cmd.Transaction=transaction;cmd.CommandText="SELECT * FROM activities ORDER BY application_id,ordinal";using var r=cmd.ExecuteReader();while(r.Read()) if(byId.TryGetValue(Guid.Parse(S(r,"application_id")),out var a))a.Activity.Add(new ActivityEntry{Id=Guid.Parse(S(r,"id")),OccurredAt=ParseDate(r,"occurred_at")??DateTime.Now,Kind=S(r,"kind"),Description=S(r,"description")});}
 /// <summary>
 /// weak_fingerprint is not read back because CreateApplicationCommand recomputes it on every
 /// write. Unreadable created_at or updated_at values fall back to the current local time.
 /// </summary>
 private static JobApplication ReadApplicationRow(SqliteDataReader r)=>new(){Id=Guid.Parse(S(r,"id")),Company=S(r,"company"),JobTitle=S(r,"job_title"),PostingUrl=S(r,"posting_url"),Location=S(r,"location"),WorkMode=S(r,"work_mode"),Source=S(r,"source"),Salary=S(r,"salary"),Description=S(r,"description"),Tags=S(r,"tags"),Status=S(r,"status"),OutreachStage=S(r,"outreach_stage"),Priority=S(r,"priority"),NextAction=S(r,"next_action"),ContactName=S(r,"contact_name"),ContactRole=S(r,"contact_role"),ContactEmail=S(r,"contact_email"),ContactLinkedIn=S(r,"contact_linked_in"),GeneralNotes=S(r,"general_notes"),DateFound=ParseDate(r,"date_found"),DateApplied=ParseDate(r,"date_applied"),Deadline=ParseDate(r,"deadline"),NextActionDate=ParseDate(r,"next_action_date"),IsArchived=r.GetInt32(r.GetOrdinal("is_archived"))!=0,CreatedAt=ParseDate(r,"created_at")??DateTime.Now,UpdatedAt=ParseDate(r,"updated_at")??DateTime.Now,ReviewState=S(r,"review_state"),Origin=S(r,"origin"),DiscoveredBy=S(r,"discovered_by"),FirstSeenAt=ParseDate(r,"first_seen_at"),LastSeenAt=ParseDate(r,"last_seen_at"),SourceExternalId=S(r,"source_external_id"),CanonicalUrl=S(r,"canonical_url"),PostingState=S(r,"posting_state"),SearchQuery=S(r,"search_query"),AgentRunId=S(r,"agent_run_id"),RowVersion=r.GetInt64(r.GetOrdinal("row_version"))};
 /// <summary>
 /// GetString throws on NULL, so this is used only for columns declared NOT NULL.
 /// </summary>
 private static string S(SqliteDataReader reader,string column)=>reader.GetString(reader.GetOrdinal(column));
 /// <summary>
 /// Starts from a deep copy of the database rows so the caller's objects are never attached to the
 /// result. Example: baseline Status "Saved", caller sets "Applied", another writer set Priority
 /// "High"; the merge keeps both changes.
 /// </summary>
 private static StoreData MergeSnapshots(StoreData current,StoreData? baseline,StoreData local)
 {var merged=CloneStore(current);var mergedById=merged.Applications.ToDictionary(a=>a.Id);var baseById=baseline?.Applications.ToDictionary(a=>a.Id)??new Dictionary<Guid,JobApplication>();var localById=local.Applications.ToDictionary(a=>a.Id);
  foreach(var application in local.Applications)
  {if(!mergedById.TryGetValue(application.Id,out var target)){var clone=CloneApplication(application);merged.Applications.Add(clone);mergedById[clone.Id]=clone;continue;}
   // Without a baseline entry, also the case when Save runs before any Load, each local property
   // that differs from the database wins and all three child lists are replaced.
   if(!baseById.TryGetValue(application.Id,out var oldBase)){MergeChangedProperties(target,target,application);target.Notes=CloneCollection(application.Notes);target.OutreachAttempts=CloneCollection(application.OutreachAttempts);target.Activity=CloneCollection(application.Activity);continue;}
   // Only properties the caller changed since the baseline overwrite the database values;
   // untouched ones keep any external edit.
   MergeChangedProperties(target,oldBase,application);
   // Child lists are replaced as whole lists, and only when their JSON differs from the baseline.
   if(!JsonEqual(oldBase.Notes,application.Notes))target.Notes=CloneCollection(application.Notes);
   if(!JsonEqual(oldBase.OutreachAttempts,application.OutreachAttempts))target.OutreachAttempts=CloneCollection(application.OutreachAttempts);
   if(!JsonEqual(oldBase.Activity,application.Activity))target.Activity=CloneCollection(application.Activity);
  }
  // A row deleted locally is removed only if its database row version still equals the baseline's;
  // a row edited elsewhere since the load survives.
  foreach(var old in baseById.Values)if(!localById.ContainsKey(old.Id)&&mergedById.TryGetValue(old.Id,out var unchanged)&&unchanged.RowVersion==old.RowVersion)merged.Applications.Remove(unchanged);
  return merged;}
 /// <summary>
 /// Compares each public read-write property with object.Equals, so strings and dates compare by
 /// value. The excluded names cover the id, row version, child lists and several names the
 /// reflection loop must skip.
 /// </summary>
 private static void MergeChangedProperties(JobApplication target,JobApplication baseline,JobApplication local)
 {var protectedNames=new[]{"Id","RowVersion","OutreachAttempts","Notes","Activity","TrackChange","LastActivityAt","IsFollowUpDue","SearchableText"};
  foreach(var property in typeof(JobApplication).GetProperties(BindingFlags.Public|BindingFlags.Instance))
  {if(protectedNames.Contains(property.Name)||!property.CanRead||!property.CanWrite)continue;var baseValue=property.GetValue(baseline);var localValue=property.GetValue(local);if(!Equals(baseValue,localValue))property.SetValue(target,localValue);}
 }
 /// <summary>
 /// Returns whether any row was written, which decides the backup and the revision bump in Save.
 /// </summary>
 private static bool ApplySnapshotChanges(SqliteConnection connection,SqliteTransaction tx,StoreData current,StoreData merged,string actor)
 {var changed=false;var byId=current.Applications.ToDictionary(a=>a.Id);var mergedById=merged.Applications.ToDictionary(a=>a.Id);
  // The change-log row goes in before the DELETE, so its foreign key is valid when inserted. ON
  // DELETE SET NULL then clears its application_id, and child rows cascade away.
  foreach(var deleted in current.Applications.Where(a=>!mergedById.ContainsKey(a.Id)))
  {AddChangeLog(connection,tx,deleted.Id,actor,"deleted","{}");using var command=connection.CreateCommand();command.Transaction=tx;command.CommandText="DELETE FROM applications WHERE id=$id";command.Parameters.AddWithValue("$id",deleted.Id.ToString());command.ExecuteNonQuery();changed=true;}
  foreach(var application in merged.Applications)
  {if(!byId.TryGetValue(application.Id,out var currentApplication)){application.RowVersion=1;InsertApplication(connection,tx,application);AddChangeLog(connection,tx,application.Id,actor,"created","{}");changed=true;continue;}
   // RowVersion is ignored in the comparison. A changed row gets the database version plus one and
   // fully rewritten child rows, and an unchanged row takes the database version.
   if(!ApplicationEqual(currentApplication,application)){application.RowVersion=currentApplication.RowVersion+1;using var command=CreateApplicationCommand(connection,tx,application,false);command.ExecuteNonQuery();ReplaceChildren(connection,tx,application);AddChangeLog(connection,tx,application.Id,actor,"updated","{}");changed=true;}else application.RowVersion=currentApplication.RowVersion;}
  return changed;}
 /// <summary>
 /// The insert and update bind the same parameters; the update matches on id and never changes it.
 /// The caller disposes the returned command.
 /// </summary>
 private static SqliteCommand CreateApplicationCommand(SqliteConnection connection,SqliteTransaction? tx,JobApplication a,bool insert)
 {var c=connection.CreateCommand();c.Transaction=tx;c.CommandText= insert? "INSERT INTO applications(id,company,job_title,posting_url,location,work_mode,source,salary,description,tags,status,outreach_stage,priority,next_action,contact_name,contact_role,contact_email,contact_linked_in,general_notes,date_found,date_applied,deadline,next_action_date,is_archived,created_at,updated_at,review_state,origin,discovered_by,first_seen_at,last_seen_at,source_external_id,canonical_url,posting_state,search_query,agent_run_id,weak_fingerprint,row_version) VALUES($id,$company,$jobTitle,$postingUrl,$location,$workMode,$source,$salary,$description,$tags,$status,$outreachStage,$priority,$nextAction,$contactName,$contactRole,$contactEmail,$contactLinkedIn,$generalNotes,$dateFound,$dateApplied,$deadline,$nextActionDate,$isArchived,$createdAt,$updatedAt,$reviewState,$origin,$discoveredBy,$firstSeenAt,$lastSeenAt,$sourceExternalId,$canonicalUrl,$postingState,$searchQuery,$agentRunId,$weakFingerprint,$rowVersion)" : "UPDATE applications SET company=$company,job_title=$jobTitle,posting_url=$postingUrl,location=$location,work_mode=$workMode,\nsource=$source,salary=$salary,description=$description,tags=$tags,status=$status,outreach_stage=$outreachStage,\npriority=$priority,next_action=$nextAction,contact_name=$contactName,contact_role=$contactRole,contact_email=$contactEmail,\ncontact_linked_in=$contactLinkedIn,general_notes=$generalNotes,date_found=$dateFound,date_applied=$dateApplied,\ndeadline=$deadline,next_action_date=$nextActionDate,is_archived=$isArchived,created_at=$createdAt,updated_at=$updatedAt,\nreview_state=$reviewState,origin=$origin,discovered_by=$discoveredBy,first_seen_at=$firstSeenAt,last_seen_at=$lastSeenAt,\nsource_external_id=$sourceExternalId,canonical_url=$canonicalUrl,posting_state=$postingState,search_query=$searchQuery,\nagent_run_id=$agentRunId,weak_fingerprint=$weakFingerprint,row_version=$rowVersion WHERE id=$id";Add(c,"$id",a.Id.ToString());Add(c,"$company",a.Company);Add(c,"$jobTitle",a.JobTitle);Add(c,"$postingUrl",a.PostingUrl);Add(c,"$location",a.Location);Add(c,"$workMode",a.WorkMode);Add(c,"$source",a.Source);Add(c,"$salary",a.Salary);Add(c,"$description",a.Description);Add(c,"$tags",a.Tags);Add(c,"$status",a.Status);Add(c,"$outreachStage",a.OutreachStage);Add(c,"$priority",a.Priority);Add(c,"$nextAction",a.NextAction);Add(c,"$contactName",a.ContactName);Add(c,"$contactRole",a.ContactRole);Add(c,"$contactEmail",a.ContactEmail);Add(c,"$contactLinkedIn",a.ContactLinkedIn);Add(c,"$generalNotes",a.GeneralNotes);Add(c,"$dateFound",DbDate(a.DateFound));Add(c,"$dateApplied",DbDate(a.DateApplied));Add(c,"$deadline",DbDate(a.Deadline));Add(c,"$nextActionDate",DbDate(a.NextActionDate));Add(c,"$isArchived",a.IsArchived?1:0);Add(c,"$createdAt",DbDate(a.CreatedAt));Add(c,"$updatedAt",DbDate(a.UpdatedAt));Add(c,"$reviewState",a.ReviewState);Add(c,"$origin",a.Origin);Add(c,"$discoveredBy",a.DiscoveredBy);Add(c,"$firstSeenAt",DbDate(a.FirstSeenAt));Add(c,"$lastSeenAt",DbDate(a.LastSeenAt));Add(c,"$sourceExternalId",a.SourceExternalId);Add(c,"$canonicalUrl",a.CanonicalUrl);Add(c,"$postingState",a.PostingState);Add(c,"$searchQuery",a.SearchQuery);Add(c,"$agentRunId",a.AgentRunId);Add(c,"$weakFingerprint",JobIngestionService.WeakFingerprint(a.Company,a.JobTitle,a.Location));Add(c,"$rowVersion",a.RowVersion);return c;}
 /// <summary>
 /// Returns null when no row has the id.
 /// </summary>
 internal static JobApplication? ReadApplication(SqliteConnection connection,SqliteTransaction? transaction,Guid id){using var cmd=connection.CreateCommand();cmd.Transaction=transaction;cmd.CommandText="SELECT * FROM applications WHERE id=$id";cmd.Parameters.AddWithValue("$id",id.ToString());using var r=cmd.ExecuteReader();return r.Read()?ReadApplicationRow(r):null;}
 /// <summary>
 /// Raises a zero or negative RowVersion to 1 on the passed object before inserting it and its
 /// child rows.
 /// </summary>
 internal static void InsertApplication(SqliteConnection connection,SqliteTransaction? transaction,JobApplication application){application.RowVersion=Math.Max(1,application.RowVersion);using var c=CreateApplicationCommand(connection,transaction,application,true);c.ExecuteNonQuery();ReplaceChildren(connection,transaction,application);}
 /// <summary>
 /// Throws if the row is gone. Columns holding an empty value, plus work_mode holding 'Not
 /// specified', take the request's values. last_seen_at, agent_run_id and tags are always
 /// rewritten, and row_version goes up by one. This method writes no change log and leaves
 /// global_revision unchanged.
 /// </summary>
 internal static void UpdateAgentMetadata(SqliteConnection connection,SqliteTransaction? transaction,Guid id,JobIngestRequest request,string canonicalUrl,DateTime lastSeenAt,string actor,string runId)
 {var existing=ReadApplication(connection,transaction,id)??throw new InvalidOperationException("Matched job no longer exists.");
  // The value written to last_seen_at never moves backwards: an older sighting keeps the previous
  // timestamp.
  var latestSeenAt=existing.LastSeenAt is {} previous&&lastSeenAt<=previous?previous:lastSeenAt;
  // Example: Tags "remote, senior" with Category "backend" gives "remote, senior, backend"; an
  // empty Category leaves Tags alone, and empty Tags uses Category alone.
  var requestTags=string.IsNullOrWhiteSpace(request.Category)?request.Tags:string.IsNullOrWhiteSpace(request.Tags)?request.Category:$"{request.Tags}, {request.Category}";
  // Existing tags keep their order and spelling; a duplicate is dropped case-insensitively.
  // Example: "Remote, C#" plus "remote, Senior" gives "Remote, C#, Senior".
  var mergedTags=string.Join(", ",(existing.Tags.Split(',',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries)
   .Concat(requestTags.Split(',',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries)).Distinct(StringComparer.OrdinalIgnoreCase)));
  using var c=connection.CreateCommand();c.Transaction=transaction;c.CommandText="""
UPDATE applications SET last_seen_at=$lastSeenAt,
  discovered_by=CASE WHEN discovered_by='' THEN $actor ELSE discovered_by END,
  agent_run_id=$runId,
  search_query=CASE WHEN search_query='' THEN $searchQuery ELSE search_query END,
  posting_state=CASE WHEN posting_state='' THEN $postingState ELSE posting_state END,
  posting_url=CASE WHEN posting_url='' THEN $postingUrl ELSE posting_url END,
  canonical_url=CASE WHEN canonical_url='' THEN $canonicalUrl ELSE canonical_url END,
  location=CASE WHEN location='' THEN $location ELSE location END,
  work_mode=CASE WHEN work_mode='' OR work_mode='Not specified' THEN $workMode ELSE work_mode END,
  source=CASE WHEN source='' THEN $source ELSE source END,
  source_external_id=CASE WHEN source_external_id='' THEN $sourceExternalId ELSE source_external_id END,
  salary=CASE WHEN salary='' THEN $salary ELSE salary END,
  description=CASE WHEN description='' THEN $description ELSE description END,
  tags=$tags,
  row_version=row_version+1 WHERE id=$id
""";
  c.Parameters.AddWithValue("$lastSeenAt",DbDate(latestSeenAt));c.Parameters.AddWithValue("$actor",actor);c.Parameters.AddWithValue("$runId",runId);c.Parameters.AddWithValue("$searchQuery",request.SearchQuery);c.Parameters.AddWithValue("$postingState",request.PostingState);c.Parameters.AddWithValue("$postingUrl",request.EffectiveUrl);c.Parameters.AddWithValue("$canonicalUrl",canonicalUrl);c.Parameters.AddWithValue("$location",request.Location);c.Parameters.AddWithValue("$workMode",request.WorkMode);c.Parameters.AddWithValue("$source",request.Source);c.Parameters.AddWithValue("$sourceExternalId",request.SourceExternalId);c.Parameters.AddWithValue("$salary",request.Salary);c.Parameters.AddWithValue("$description",request.Description);c.Parameters.AddWithValue("$tags",mergedTags);c.Parameters.AddWithValue("$id",id.ToString());c.ExecuteNonQuery();}
 /// <summary>
 /// A missing or unparsable value counts as revision 0.
 /// </summary>
 internal static long ReadRevision(SqliteConnection connection,SqliteTransaction? transaction){using var c=connection.CreateCommand();c.Transaction=transaction;c.CommandText="SELECT value FROM metadata WHERE key='global_revision'";return long.TryParse(c.ExecuteScalar()?.ToString(),out var value)?value:0;}
 /// <summary>
 /// A read then an upsert of the next value, stored as invariant text; both run on the caller's
 /// transaction.
 /// </summary>
 internal static long IncrementRevision(SqliteConnection connection,SqliteTransaction? transaction){var next=ReadRevision(connection,transaction)+1;using var c=connection.CreateCommand();c.Transaction=transaction;c.CommandText="INSERT INTO metadata(key,value) VALUES('global_revision',$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";c.Parameters.AddWithValue("$value",next.ToString(CultureInfo.InvariantCulture));c.ExecuteNonQuery();return next;}
 /// <summary>
 /// The revision column is the stored global_revision plus one, the number the caller's later
 /// IncrementRevision produces. Example: at 7, every entry from one Save is logged as 8, then the
 /// counter becomes 8. If the global_revision row is missing, the subquery yields NULL and the NOT
 /// NULL column makes the insert fail.
 /// </summary>
 internal static void AddChangeLog(SqliteConnection connection,SqliteTransaction? transaction,Guid? applicationId,string actor,string operation,string detailsJson="{}"){using var c=connection.CreateCommand();c.Transaction=transaction;c.CommandText="INSERT INTO change_log(application_id,actor,operation,changed_at,revision,details_json)\nVALUES($applicationId,$actor,$operation,$changedAt,(SELECT CAST(value AS INTEGER)+1 FROM metadata WHERE key='global_revision'),$details)";c.Parameters.AddWithValue("$applicationId",applicationId?.ToString()??(object)DBNull.Value);c.Parameters.AddWithValue("$actor",actor);c.Parameters.AddWithValue("$operation",operation);c.Parameters.AddWithValue("$changedAt",DbDate(DateTime.Now));c.Parameters.AddWithValue("$details",detailsJson);c.ExecuteNonQuery();}
 /// <summary>
 /// All three child tables are cleared and refilled, with ordinal equal to list position. Child ids
 /// are primary keys across all applications, so an id already used under another application fails
 /// the insert.
 /// </summary>
 private static void ReplaceChildren(SqliteConnection connection,SqliteTransaction? transaction,JobApplication a)
 {foreach(var table in new[]{"notes","outreach_attempts","activities"}){using var d=connection.CreateCommand();d.Transaction=transaction;d.CommandText="DELETE FROM "+table+" WHERE application_id=$applicationId";Add(d,"$applicationId",a.Id.ToString());d.ExecuteNonQuery();}
  for(var i=0;i<a.Notes.Count;i++){var n=a.Notes[i];using var c=connection.CreateCommand();c.Transaction=transaction;c.CommandText="INSERT INTO notes(id,application_id,ordinal,created_at,text) VALUES($id,$aid,$ord,$at,$text)";Add(c,"$id",n.Id.ToString());Add(c,"$aid",a.Id.ToString());Add(c,"$ord",i);Add(c,"$at",DbDate(n.CreatedAt));Add(c,"$text",n.Text);c.ExecuteNonQuery();}
  for(var i=0;i<a.OutreachAttempts.Count;i++){var e=a.OutreachAttempts[i];using var c=connection.CreateCommand();c.Transaction=transaction;c.CommandText="INSERT INTO outreach_attempts(id,application_id,ordinal,contact,channel,type,outcome,attempted_at,follow_up_at,notes) VALUES($id,$aid,$ord,$contact,$channel,$type,$outcome,$at,$follow,$notes)";Add(c,"$id",e.Id.ToString());Add(c,"$aid",a.Id.ToString());Add(c,"$ord",i);Add(c,"$contact",e.Contact);Add(c,"$channel",e.Channel);Add(c,"$type",e.Type);Add(c,"$outcome",e.Outcome);Add(c,"$at",DbDate(e.AttemptedAt));Add(c,"$follow",DbDate(e.FollowUpAt));Add(c,"$notes",e.Notes);c.ExecuteNonQuery();}
  for(var i=0;i<a.Activity.Count;i++){var item=a.Activity[i];using var c=connection.CreateCommand();c.Transaction=transaction;c.CommandText="INSERT INTO activities(id,application_id,ordinal,occurred_at,kind,description) VALUES($id,$aid,$ord,$at,$kind,$description)";Add(c,"$id",item.Id.ToString());Add(c,"$aid",a.Id.ToString());Add(c,"$ord",i);Add(c,"$at",DbDate(item.OccurredAt));Add(c,"$kind",item.Kind);Add(c,"$description",item.Description);c.ExecuteNonQuery();}}
 /// <summary>
 /// A null value is bound as SQL NULL, so a null string bound to a NOT NULL column fails its
 /// constraint at execution.
 /// </summary>
 private static void Add(SqliteCommand c,string name,object? value)=>c.Parameters.AddWithValue(name,value??DBNull.Value);
 /// <summary>
 /// NULL and unparsable text both give null; RoundtripKind restores the DateTimeKind encoded by
 /// DbDate's "O" format.
 /// </summary>
 private static DateTime? ParseDate(SqliteDataReader r,string column){var o=r.GetOrdinal(column);if(r.IsDBNull(o))return null;return DateTime.TryParse(r.GetString(o),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out var d)?d:null;}
 /// <summary>
 /// Round-trip "O" text, which ParseDate reads back with the same Kind; null stays null.
 /// </summary>
 internal static string? DbDate(DateTime? value)=>value?.ToString("O",CultureInfo.InvariantCulture);
 /// <summary>
 /// Mutates and returns the same instance. An empty id gets a new Guid, null child lists become
 /// empty, and a blank canonical URL is derived from the posting URL.
 /// </summary>
 private static StoreData Normalize(StoreData data){data.Applications??= new ObservableCollection<JobApplication>();foreach(var application in data.Applications){if(application.Id==Guid.Empty)application.Id=Guid.NewGuid();application.OutreachAttempts??= new ObservableCollection<OutreachAttempt>();application.Notes??= new ObservableCollection<NoteEntry>();application.Activity??= new ObservableCollection<ActivityEntry>();if(string.IsNullOrWhiteSpace(application.CanonicalUrl))application.CanonicalUrl=JobIngestionService.CanonicalizeUrl(application.PostingUrl);}return data;}
 /// <summary>
 /// Zeroes both row versions for the JSON comparison and then restores them, so rows differing only
 /// in version compare equal; child lists are part of the comparison.
 /// </summary>
 private static bool ApplicationEqual(JobApplication left,JobApplication right){var l=left.RowVersion;var r=right.RowVersion;left.RowVersion=right.RowVersion=0;var same=JsonEqual(left,right);left.RowVersion=l;right.RowVersion=r;return same;}
 /// <summary>
 /// Equality is on serialized text, so values that look alike but serialize differently, such as
 /// dates with another Kind, count as different.
 /// </summary>
 private static bool JsonEqual<T>(T left,T right)=>JsonSerializer.Serialize(left,CloneJsonOptions)==JsonSerializer.Serialize(right,CloneJsonOptions);
 /// <summary>
 /// Deep copy by JSON round trip; only serializable properties survive, and a null result becomes
 /// an empty store.
 /// </summary>
 private static StoreData CloneStore(StoreData data)=>JsonSerializer.Deserialize<StoreData>(JsonSerializer.Serialize(data,CloneJsonOptions),CloneJsonOptions)??new StoreData();
 private static JobApplication CloneApplication(JobApplication data)=>JsonSerializer.Deserialize<JobApplication>(JsonSerializer.Serialize(data,CloneJsonOptions),CloneJsonOptions)??new JobApplication();
 private static ObservableCollection<T> CloneCollection<T>(ObservableCollection<T> data)=>JsonSerializer.Deserialize<ObservableCollection<T>>(JsonSerializer.Serialize(data,CloneJsonOptions),CloneJsonOptions)??new();
 /// <summary>
 /// Precedence: explicit argument, then the JOBFLOW_DATA_DIR variable, then the dataDirectory
 /// setting in jobflow.settings.json beside the executable, then the default local folder. Every
 /// result is a full path.
 /// </summary>
 private static string ResolveDataFolder(string? explicitFolder)
 {if(!string.IsNullOrWhiteSpace(explicitFolder))return Path.GetFullPath(explicitFolder);
  var envFolder=Environment.GetEnvironmentVariable("JOBFLOW_DATA_DIR");
  if(!string.IsNullOrWhiteSpace(envFolder))return Path.GetFullPath(envFolder);
  // Environment variables in the setting are expanded, and a relative path is resolved against the
  // executable's folder. An unreadable file, malformed JSON or a bad path falls through to the
  // default.
  try{var settingsPath=Path.Combine(AppContext.BaseDirectory,"jobflow.settings.json");if(File.Exists(settingsPath)){using var document=JsonDocument.Parse(File.ReadAllText(settingsPath));if(document.RootElement.TryGetProperty("dataDirectory",out var property)&&!string.IsNullOrWhiteSpace(property.GetString())){var expanded=Environment.ExpandEnvironmentVariables(property.GetString()!);return Path.GetFullPath(Path.IsPathRooted(expanded)?expanded:Path.Combine(AppContext.BaseDirectory,expanded));}}}catch(Exception error) when(error is IOException or UnauthorizedAccessException or JsonException or ArgumentException){}
  #pragma warning disable CA1416
  return DefaultLocalDataFolder();
  #pragma warning restore CA1416
 }
 private static string DefaultLocalDataFolder()=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"JobFlow CRM");
 /// <summary>
 /// Values whose first non-whitespace character is =, +, - or @ get a leading apostrophe, so a
 /// spreadsheet reads them as text and not a formula; negative numbers are affected too. Quotes are
 /// doubled, line breaks become spaces, and every field is quoted. Example: -5 "x" becomes "'-5
 /// ""x""".
 /// </summary>
 internal static string EscapeCsv(string? value){var safe=value??""; if(safe.TrimStart(' ','\t','\r','\n').Length>0&&"=+-@".Contains(safe.TrimStart(' ','\t','\r','\n')[0]))safe="'"+safe; return "\""+safe.Replace("\"","\"\"").Replace("\r"," ").Replace("\n"," ")+"\"";}
}

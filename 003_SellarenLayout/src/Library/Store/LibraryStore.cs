/*
 * Persists the layout library in one SQLite file and reads it back. It holds scanned layout rows
 * and watched roots, plus owner data keyed by subject strings: favourites, history, tags, edits,
 * match decisions and shelves. It also keeps a ROM hash cache, layout-to-machine links, a single
 * DAT catalogue and the matches scored against it. Open is the only way to get an instance: it
 * reads user_version, opens newer files read-only and migrates older ones in one transaction.
 * Every public method serialises on one lock around one shared connection, and writers return
 * early on a read-only store. Owner rows start under "path:" subjects; FoldSubjects moves them
 * onto "fp:" subjects once SaveIdentities has stored fingerprints, and Import ends by calling it.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Sellaren.Layout.Library;
using Sellaren.Layout.Library.Catalogue;
using Sellaren.Layout.Library.Identity;
using Sellaren.Layout.Library.Query;
using Sellaren.Layout.Library.Scan;
using Sellaren.Layout.Library.Transfer;

namespace Sellaren.Layout.Library.Store;

/// <summary>SQLite store for the browseable library: what has been found, user favourites, play
/// history, tags, shelves, ROM hashes and the DAT catalogue with its matches. Favourites, history and
/// the other owner tables are keyed by subject: the layout's fingerprint once known, otherwise its
/// path.</summary>
/// <remarks>The schema version a file holds is recorded in `PRAGMA user_version`. Each upgrade runs in
/// one transaction together with the new version stamp, so a file never claims a schema it does not
/// have.</remarks>
public sealed class LibraryStore : ILibraryEntryStore, IDisposable
{
    /// <summary>
    /// Column order is a contract in two places. ReadEntry reads these columns by position: root_id
    /// is index 0 and skipped, root_path is 1 and fingerprint is 37. Upsert splits this string on
    /// commas to create one $parameter per column. A new column therefore has to appear here, in
    /// the schema scripts, in Bind and at the matching index in ReadEntry.
    /// </summary>
    private const string Columns =
        "root_id, root_path, path, kind, ext, size, mtime_utc, first_seen_utc, missing_since_utc, "
      + "is_archive, in_cloud, cloud_bytes, board_key, system, title, title_source, maker, maker_source, "
      + "jackpot_pence, jackpot_label, stake_pence, is_dx, is_classic, is_club, "
      + "credit, gam_dx, mfme_played, mfme_total_in, mfme_total_out, mfme_saved_utc, "
      + "layout_file, rom_files_json, header_read, "
      + "game_roms_json, identity_state, missing_roms_json, cloud_rom_bytes, fingerprint";

    /// <summary>The subject a layout path is written under right now: its fingerprint when known,
    /// otherwise the path itself.</summary>
    private const string SubjectOfPathSql =
        "COALESCE((SELECT 'fp:' || fingerprint FROM layouts WHERE path = $p AND fingerprint IS NOT NULL), 'path:' || $p)";

    /// <summary>
    /// Expects $s (shelf id), $p (layout path) and $u (stamp). The subject comes from
    /// SubjectOfPathSql when the row is written. For a path whose layouts row has fingerprint abc
    /// it is "fp:abc"; with no row or no fingerprint it is "path:" followed by the path. The
    /// position is one past the shelf's highest, so an empty shelf starts at 0 and one holding 0 to
    /// 4 gets 5. INSERT OR IGNORE on the (shelf_id, path) key makes a repeated path a silent no-op.
    /// </summary>
    private const string InsertMemberSql =
        "INSERT OR IGNORE INTO shelf_members (shelf_id, subject, path, position, added_utc) VALUES ($s, "
      + SubjectOfPathSql
      + ", $p, (SELECT COALESCE(MAX(position), -1) + 1 FROM shelf_members WHERE shelf_id = $s), $u)";

    /// <summary>
    /// Key of the meta row written by MigrateArcadeLibraries. Its presence, not its value, marks
    /// the move as done, and Export and Import carry that flag across databases.
    /// </summary>
    private const string ArcadeMovedKey = "arcade_libraries_moved_utc";

    /// <summary>The schema version this build writes.</summary>
    private const int CurrentSchemaVersion = 5;

    /// <summary>
    /// Shared tail of every migration script and of the fresh schema, so every statement uses IF
    /// NOT EXISTS. Deleting a shelf drops its members through ON DELETE CASCADE, which SQLite
    /// applies only while foreign_keys is on, as Open sets it. Names are unique ignoring case, so
    /// "Retro" and "RETRO" clash. Members are keyed by (shelf, path), and the subject index serves
    /// FoldSubjects' re-keying.
    /// </summary>
    private const string CreateShelfTables =
        "CREATE TABLE IF NOT EXISTS shelves (\r\n"
      + "    id INTEGER PRIMARY KEY,\r\n"
      + "    name TEXT NOT NULL UNIQUE COLLATE NOCASE,\r\n"
      + "    kind INTEGER NOT NULL,\r\n"
      + "    query TEXT NOT NULL DEFAULT '',\r\n"
      + "    facets_json TEXT NOT NULL DEFAULT '[]',\r\n"
      + "    launch_json TEXT,\r\n"
      + "    position INTEGER NOT NULL,\r\n"
      + "    created_utc TEXT NOT NULL\r\n"
      + ");\r\n"
      + "CREATE TABLE IF NOT EXISTS shelf_members (\r\n"
      + "    shelf_id INTEGER NOT NULL REFERENCES shelves(id) ON DELETE CASCADE,\r\n"
      + "    subject TEXT NOT NULL COLLATE NOCASE,\r\n"
      + "    path TEXT NOT NULL COLLATE NOCASE,\r\n"
      + "    position INTEGER NOT NULL,\r\n"
      + "    added_utc TEXT NOT NULL,\r\n"
      + "    PRIMARY KEY (shelf_id, path)\r\n"
      + ");\r\n"
      + "CREATE INDEX IF NOT EXISTS shelf_members_subject ON shelf_members(subject);\r\n"
      + "CREATE TABLE IF NOT EXISTS tags (\r\n"
      + "    subject TEXT NOT NULL COLLATE NOCASE,\r\n"
      + "    tag TEXT NOT NULL COLLATE NOCASE,\r\n"
      + "    added_utc TEXT NOT NULL,\r\n"
      + "    PRIMARY KEY (subject, tag)\r\n"
      + ");\r\n"
      + "CREATE TABLE IF NOT EXISTS meta (\r\n"
      + "    key TEXT PRIMARY KEY,\r\n"
      + "    value TEXT NOT NULL\r\n"
      + ");";

    /// <summary>
    /// One connection shared by every method; every access to it is serialised through _gate.
    /// </summary>
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Monitor lock taken by each public method. It is re-entrant, which Export relies on when it
    /// calls LoadRoots, LoadHistory, LoadTags and LoadShelfMembers while already holding it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>How close in time the same layout being opened twice reads as one opening rather than
    /// two.</summary>
    public static readonly TimeSpan SameOpenWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Only Open calls this. Every instance has therefore been version-checked and, unless
    /// read-only, migrated to CurrentSchemaVersion.
    /// </summary>
    private LibraryStore(SqliteConnection connection, bool readOnly, int version)
    {
        _connection = connection;
        IsReadOnly = readOnly;
        SchemaVersion = version;
    }

    /// <summary>True when this is another release's newer file, which this build can read but must not
    /// write.</summary>
    public bool IsReadOnly { get; }

    /// <summary>The schema version the file holds (the current one for a file this build created).</summary>
    public int SchemaVersion { get; }

    /// <summary>Opens the library database, creating it on first use. A file written by a NEWER
    /// release is opened read-only instead: its entries are still shown, but this build must never
    /// write to it.</summary>
    public static LibraryStore Open(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var version = 0;
        if (File.Exists(path))
        {
            // Read through a separate short-lived read-only connection, so a file is inspected
            // before it is ever opened for writing.
            version = ReadVersion(path);
            if (version > CurrentSchemaVersion)
            {
                return new LibraryStore(Connect(path, SqliteOpenMode.ReadOnly), readOnly: true, version);
            }
        }
        else
        {
            // GetFullPath comes first so a bare file name still yields a containing folder.
            // Creating the folder lets SQLite create the file itself under ReadWriteCreate.
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (folder != null)
            {
                Directory.CreateDirectory(folder);
            }
        }

        var connection = Connect(path, SqliteOpenMode.ReadWriteCreate);
        try
        {
            // WAL and synchronous=NORMAL are applied on every writable open, whether or not a
            // migration follows. foreign_keys is a per-connection setting in SQLite, so it must be
            // set here each time. Without it, the ON DELETE CASCADE rules on shelf_members and
            // dat_roms and the ON DELETE SET NULL on layouts.root_id would not fire.
            Execute(connection, "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA foreign_keys=ON;");
            // A file already at CurrentSchemaVersion goes straight to construction.
            if (version < CurrentSchemaVersion)
            {
                // The script and the user_version stamp share this transaction. If either throws,
                // the transaction is disposed uncommitted and rolled back. The file stays at its
                // old version, so the next Open retries the same step.
                using var transaction = connection.BeginTransaction();
                // Each numbered case is a complete script from that version straight to 5, not one
                // step in a chain, so exactly one script runs. For example, a file at 3 gets the
                // linked column on play_checks, seconds_played on history and the shelf tables.
                // Any other value, in practice 0, takes the fresh schema, whose IF NOT EXISTS
                // statements leave tables already present untouched.
                Execute(connection, version switch
                {
                    // v1: adds the identity columns, re-keys favourites and history by subject, and
                    // creates every table introduced since.
                    1 =>
                        "ALTER TABLE layouts ADD COLUMN game_roms_json TEXT;\r\n"
                      + "ALTER TABLE layouts ADD COLUMN identity_state INTEGER NOT NULL DEFAULT 0;\r\n"
                      + "ALTER TABLE layouts ADD COLUMN missing_roms_json TEXT;\r\n"
                      + "ALTER TABLE layouts ADD COLUMN cloud_rom_bytes INTEGER NOT NULL DEFAULT 0;\r\n"
                      + "ALTER TABLE layouts ADD COLUMN fingerprint TEXT;\r\n"
                      + "CREATE TABLE favourites_v2 (\r\n"
                      + "    subject TEXT PRIMARY KEY COLLATE NOCASE,\r\n"
                      + "    added_utc TEXT NOT NULL\r\n"
                      + ");\r\n"
                      + "INSERT OR IGNORE INTO favourites_v2 (subject, added_utc) SELECT 'path:' || layout_path, added_utc FROM favourites;\r\n"
                      + "DROP TABLE favourites;\r\n"
                      + "ALTER TABLE favourites_v2 RENAME TO favourites;\r\n"
                      + "CREATE TABLE history_v2 (\r\n"
                      + "    subject TEXT PRIMARY KEY COLLATE NOCASE,\r\n"
                      + "    last_opened_utc TEXT NOT NULL,\r\n"
                      + "    times_opened INTEGER NOT NULL\r\n"
                      + ");\r\n"
                      + "INSERT OR IGNORE INTO history_v2 (subject, last_opened_utc, times_opened) SELECT 'path:' || layout_path, last_opened_utc, times_opened FROM history;\r\n"
                      + "DROP TABLE history;\r\n"
                      + "ALTER TABLE history_v2 RENAME TO history;\r\n"
                      + "CREATE INDEX IF NOT EXISTS layouts_fingerprint ON layouts(fingerprint);\r\n"
                      + "CREATE TABLE IF NOT EXISTS roms (\r\n"
                      + "    path TEXT PRIMARY KEY COLLATE NOCASE,\r\n"
                      + "    size INTEGER NOT NULL,\r\n"
                      + "    mtime_utc TEXT NOT NULL,\r\n"
                      + "    crc32 INTEGER NOT NULL,\r\n"
                      + "    sha256 TEXT NOT NULL,\r\n"
                      + "    hashed_utc TEXT NOT NULL\r\n"
                      + ");\r\n"
                      + "CREATE TABLE IF NOT EXISTS machines (\r\n"
                      + "    fingerprint TEXT PRIMARY KEY,\r\n"
                      + "    game_rom_count INTEGER NOT NULL,\r\n"
                      + "    first_seen_utc TEXT NOT NULL\r\n"
                      + ");\r\n"
                      + "CREATE TABLE IF NOT EXISTS layout_machines (\r\n"
                      + "    layout_path TEXT NOT NULL COLLATE NOCASE,\r\n"
                      + "    variant_id TEXT NOT NULL,\r\n"
                      + "    fingerprint TEXT NOT NULL,\r\n"
                      + "    PRIMARY KEY (layout_path, variant_id)\r\n"
                      + ");\r\n"
                      + "CREATE TABLE IF NOT EXISTS dat_catalogue (\r\n"
                      + "    id INTEGER PRIMARY KEY CHECK (id = 1),\r\n"
                      + "    path TEXT NOT NULL,\r\n"
                      + "    size INTEGER NOT NULL,\r\n"
                      + "    mtime_utc TEXT NOT NULL,\r\n"
                      + "    description TEXT,\r\n"
                      + "    version TEXT,\r\n"
                      + "    author TEXT,\r\n"
                      + "    dated TEXT,\r\n"
                      + "    set_count INTEGER NOT NULL,\r\n"
                      + "    rom_count INTEGER NOT NULL,\r\n"
                      + "    imported_utc TEXT NOT NULL\r\n"
                      + ");\r\n"
                      + "CREATE TABLE IF NOT EXISTS dat_sets (\r\n"
                      + "    id INTEGER PRIMARY KEY,\r\n"
                      + "    name TEXT NOT NULL UNIQUE,\r\n"
                      + "    title TEXT NOT NULL,\r\n"
                      + "    maker TEXT,\r\n"
                      + "    tags TEXT NOT NULL,\r\n"
                      + "    is_club INTEGER NOT NULL\r\n"
                      + ");\r\n"
                      + "CREATE TABLE IF NOT EXISTS dat_roms (\r\n"
                      + "    set_id INTEGER NOT NULL REFERENCES dat_sets(id) ON DELETE CASCADE,\r\n"
                      + "    name TEXT NOT NULL,\r\n"
                      + "    size INTEGER NOT NULL,\r\n"
                      + "    crc32 INTEGER NOT NULL\r\n"
                      + ");\r\n"
                      + "CREATE INDEX IF NOT EXISTS dat_roms_crc ON dat_roms(crc32);\r\n"
                      + "CREATE TABLE IF NOT EXISTS matches (\r\n"
                      + "    subject TEXT PRIMARY KEY COLLATE NOCASE,\r\n"
                      + "    verdict INTEGER NOT NULL,\r\n"
                      + "    set_name TEXT,\r\n"
                      + "    candidates_json TEXT NOT NULL,\r\n"
                      + "    scored_utc TEXT NOT NULL\r\n"
                      + ");\r\n"
                      + "CREATE TABLE IF NOT EXISTS match_decisions (\r\n"
                      + "    subject TEXT NOT NULL COLLATE NOCASE,\r\n"
                      + "    set_name TEXT NOT NULL,\r\n"
                      + "    state INTEGER NOT NULL,\r\n"
                      + "    decided_utc TEXT NOT NULL,\r\n"
                      + "    PRIMARY KEY (subject, set_name)\r\n"
                      + ");\r\n"
                      + "CREATE TABLE IF NOT EXISTS user_edits (\r\n"
                      + "    subject TEXT NOT NULL COLLATE NOCASE,\r\n"
                      + "    field TEXT NOT NULL,\r\n"
                      + "    value TEXT NOT NULL,\r\n"
                      + "    edited_utc TEXT NOT NULL,\r\n"
                      + "    PRIMARY KEY (subject, field)\r\n"
                      + ");\r\n"
                      + "CREATE TABLE IF NOT EXISTS play_checks (\r\n"
                      + "    path TEXT PRIMARY KEY COLLATE NOCASE,\r\n"
                      + "    stage TEXT NOT NULL,\r\n"
                      + "    detail TEXT,\r\n"
                      + "    board_key TEXT,\r\n"
                      + "    file_mtime_utc TEXT NOT NULL,\r\n"
                      + "    checked_utc TEXT NOT NULL,\r\n"
                      + "    linked TEXT\r\n"
                      + ");\n"
                      + "ALTER TABLE history ADD COLUMN seconds_played INTEGER NOT NULL DEFAULT 0;\r\n"
                      + CreateShelfTables,
                    // v2: play checks, play time and shelves.
                    2 =>
                        "\r\nCREATE TABLE IF NOT EXISTS play_checks (\r\n"
                      + "    path TEXT PRIMARY KEY COLLATE NOCASE,\r\n"
                      + "    stage TEXT NOT NULL,\r\n"
                      + "    detail TEXT,\r\n"
                      + "    board_key TEXT,\r\n"
                      + "    file_mtime_utc TEXT NOT NULL,\r\n"
                      + "    checked_utc TEXT NOT NULL,\r\n"
                      + "    linked TEXT\r\n"
                      + ");\n"
                      + "ALTER TABLE history ADD COLUMN seconds_played INTEGER NOT NULL DEFAULT 0;\r\n"
                      + CreateShelfTables,
                    // v3: the play-check link column, play time and shelves.
                    3 =>
                        "ALTER TABLE play_checks ADD COLUMN linked TEXT;\nALTER TABLE history ADD COLUMN seconds_played INTEGER NOT NULL DEFAULT 0;\r\n"
                      + CreateShelfTables,
                    // v4: play time and shelves.
                    4 =>
                        "\nALTER TABLE history ADD COLUMN seconds_played INTEGER NOT NULL DEFAULT 0;\r\n"
                      + CreateShelfTables,
                    // A fresh file gets the whole current schema.
                    _ =>
                        "CREATE TABLE IF NOT EXISTS roots (\r\n"
                      + "    id INTEGER PRIMARY KEY,\r\n"
                      + "    path TEXT NOT NULL UNIQUE COLLATE NOCASE,\r\n"
                      + "    recursive INTEGER NOT NULL,\r\n"
                      + "    added_utc TEXT NOT NULL,\r\n"
                      + "    last_scan_utc TEXT\r\n"
                      + ");\r\n"
                      + "CREATE TABLE IF NOT EXISTS layouts (\r\n"
                      + "    id INTEGER PRIMARY KEY,\r\n"
                      + "    root_id INTEGER REFERENCES roots(id) ON DELETE SET NULL,\r\n"
                      + "    root_path TEXT NOT NULL COLLATE NOCASE,\r\n"
                      + "    path TEXT NOT NULL UNIQUE COLLATE NOCASE,\r\n"
                      + "    kind INTEGER NOT NULL,\r\n"
                      + "    ext TEXT NOT NULL,\r\n"
                      + "    size INTEGER NOT NULL,\r\n"
                      + "    mtime_utc TEXT NOT NULL,\r\n"
                      + "    first_seen_utc TEXT NOT NULL,\r\n"
                      + "    missing_since_utc TEXT,\r\n"
                      + "    is_archive INTEGER NOT NULL,\r\n"
                      + "    in_cloud INTEGER NOT NULL,\r\n"
                      + "    cloud_bytes INTEGER NOT NULL,\r\n"
                      + "    board_key TEXT,\r\n"
                      + "    system TEXT,\r\n"
                      + "    title TEXT NOT NULL,\r\n"
                      + "    title_source INTEGER NOT NULL,\r\n"
                      + "    maker TEXT,\r\n"
                      + "    maker_source INTEGER NOT NULL,\r\n"
                      + "    jackpot_pence INTEGER,\r\n"
                      + "    jackpot_label TEXT,\r\n"
                      + "    stake_pence INTEGER,\r\n"
                      + "    is_dx INTEGER NOT NULL,\r\n"
                      + "    is_classic INTEGER NOT NULL,\r\n"
                      + "    is_club INTEGER NOT NULL,\r\n"
                      + "    credit TEXT,\r\n"
                      + "    gam_dx INTEGER,\r\n"
                      + "    mfme_played INTEGER,\r\n"
                      + "    mfme_total_in INTEGER,\r\n"
                      + "    mfme_total_out INTEGER,\r\n"
                      + "    mfme_saved_utc TEXT,\r\n"
                      + "    layout_file TEXT,\r\n"
                      + "    rom_files_json TEXT NOT NULL,\r\n"
                      + "    header_read INTEGER NOT NULL,\r\n"
                      + "    machine_id INTEGER NULL,\r\n"
                      + "    game_roms_json TEXT,\r\n"
                      + "    identity_state INTEGER NOT NULL DEFAULT 0,\r\n"
                      + "    missing_roms_json TEXT,\r\n"
                      + "    cloud_rom_bytes INTEGER NOT NULL DEFAULT 0,\r\n"
                      + "    fingerprint TEXT\r\n"
                      + ");\r\n"
                      + "CREATE INDEX IF NOT EXISTS layouts_root ON layouts(root_path);\r\n"
                      + "CREATE TABLE IF NOT EXISTS favourites (\r\n"
                      + "    subject TEXT PRIMARY KEY COLLATE NOCASE,\r\n"
                      + "    added_utc TEXT NOT NULL\r\n"
                      + ");\r\n"
                      + "CREATE TABLE IF NOT EXISTS history (\r\n"
                      + "    subject TEXT PRIMARY KEY COLLATE NOCASE,\r\n"
                      + "    last_opened_utc TEXT NOT NULL,\r\n"
                      + "    times_opened INTEGER NOT NULL,\r\n"
                      + "    seconds_played INTEGER NOT NULL DEFAULT 0\r\n"
                      + ");\r\n"
                      + "CREATE TABLE IF NOT EXISTS scans (\r\n"
                      + "    id INTEGER PRIMARY KEY,\r\n"
                      + "    started_utc TEXT NOT NULL,\r\n"
                      + "    finished_utc TEXT NOT NULL,\r\n"
                      + "    opened_online_only INTEGER NOT NULL,\r\n"
                      + "    layouts_seen INTEGER NOT NULL\r\n"
                      + ");\r\n"
                      + "CREATE INDEX IF NOT EXISTS layouts_fingerprint ON layouts(fingerprint);\r\n"
                      + "CREATE TABLE IF NOT EXISTS roms (\r\n"
                      + "    path TEXT PRIMARY KEY COLLATE NOCASE,\r\n"
                      + "    size INTEGER NOT NULL,\r\n"
                      + "    mtime_utc TEXT NOT NULL,\r\n"
                      + "    crc32 INTEGER NOT NULL,\r\n"
                      + "    sha256 TEXT NOT NULL,\r\n"
                      + "    hashed_utc TEXT NOT NULL\r\n"
                      + ");\r\n"
                      + "CREATE TABLE IF NOT EXISTS machines (\r\n"
                      + "    fingerprint TEXT PRIMARY KEY,\r\n"
                      + "    game_rom_count INTEGER NOT NULL,\r\n"
                      + "    first_seen_utc TEXT NOT NULL\r\n"
                      + ");\r\n"
                      + "CREATE TABLE IF NOT EXISTS layout_machines (\r\n"
                      + "    layout_path TEXT NOT NULL COLLATE NOCASE,\r\n"
                      + "    variant_id TEXT NOT NULL,\r\n"
                      + "    fingerprint TEXT NOT NULL,\r\n"
                      + "    PRIMARY KEY (layout_path, variant_id)\r\n"
                      + ");\r\n"
                      + "CREATE TABLE IF NOT EXISTS dat_catalogue (\r\n"
                      + "    id INTEGER PRIMARY KEY CHECK (id = 1),\r\n"
                      + "    path TEXT NOT NULL,\r\n"
                      + "    size INTEGER NOT NULL,\r\n"
                      + "    mtime_utc TEXT NOT NULL,\r\n"
                      + "    description TEXT,\r\n"
                      + "    version TEXT,\r\n"
                      + "    author TEXT,\r\n"
                      + "    dated TEXT,\r\n"
                      + "    set_count INTEGER NOT NULL,\r\n"
                      + "    rom_count INTEGER NOT NULL,\r\n"
                      + "    imported_utc TEXT NOT NULL\r\n"
                      + ");\r\n"
                      + "CREATE TABLE IF NOT EXISTS dat_sets (\r\n"
                      + "    id INTEGER PRIMARY KEY,\r\n"
                      + "    name TEXT NOT NULL UNIQUE,\r\n"
                      + "    title TEXT NOT NULL,\r\n"
                      + "    maker TEXT,\r\n"
                      + "    tags TEXT NOT NULL,\r\n"
                      + "    is_club INTEGER NOT NULL\r\n"
                      + ");\r\n"
                      + "CREATE TABLE IF NOT EXISTS dat_roms (\r\n"
                      + "    set_id INTEGER NOT NULL REFERENCES dat_sets(id) ON DELETE CASCADE,\r\n"
                      + "    name TEXT NOT NULL,\r\n"
                      + "    size INTEGER NOT NULL,\r\n"
                      + "    crc32 INTEGER NOT NULL\r\n"
                      + ");\r\n"
                      + "CREATE INDEX IF NOT EXISTS dat_roms_crc ON dat_roms(crc32);\r\n"
                      + "CREATE TABLE IF NOT EXISTS matches (\r\n"
                      + "    subject TEXT PRIMARY KEY COLLATE NOCASE,\r\n"
                      + "    verdict INTEGER NOT NULL,\r\n"
                      + "    set_name TEXT,\r\n"
                      + "    candidates_json TEXT NOT NULL,\r\n"
                      + "    scored_utc TEXT NOT NULL\r\n"
                      + ");\r\n"
                      + "CREATE TABLE IF NOT EXISTS match_decisions (\r\n"
                      + "    subject TEXT NOT NULL COLLATE NOCASE,\r\n"
                      + "    set_name TEXT NOT NULL,\r\n"
                      + "    state INTEGER NOT NULL,\r\n"
                      + "    decided_utc TEXT NOT NULL,\r\n"
                      + "    PRIMARY KEY (subject, set_name)\r\n"
                      + ");\r\n"
                      + "CREATE TABLE IF NOT EXISTS user_edits (\r\n"
                      + "    subject TEXT NOT NULL COLLATE NOCASE,\r\n"
                      + "    field TEXT NOT NULL,\r\n"
                      + "    value TEXT NOT NULL,\r\n"
                      + "    edited_utc TEXT NOT NULL,\r\n"
                      + "    PRIMARY KEY (subject, field)\r\n"
                      + ");\r\n"
                      + "CREATE TABLE IF NOT EXISTS play_checks (\r\n"
                      + "    path TEXT PRIMARY KEY COLLATE NOCASE,\r\n"
                      + "    stage TEXT NOT NULL,\r\n"
                      + "    detail TEXT,\r\n"
                      + "    board_key TEXT,\r\n"
                      + "    file_mtime_utc TEXT NOT NULL,\r\n"
                      + "    checked_utc TEXT NOT NULL,\r\n"
                      + "    linked TEXT\r\n"
                      + ");\r\n"
                      + CreateShelfTables,
                }, transaction);

                // THEN record the version, in the same transaction, so a file never claims a schema it
                // does not have. `PRAGMA user_version` takes no bound parameters, hence the inlined
                // constant.
                Execute(connection, $"PRAGMA user_version = {CurrentSchemaVersion};", transaction);
                // Committing last makes the schema change and the new stamp become visible
                // together.
                transaction.Commit();
            }
        }
        catch
        {
            // Disposing releases the file before the exception reaches the caller; no store is
            // returned.
            connection.Dispose();
            throw;
        }

        // The file now holds CurrentSchemaVersion, whichever version it started at.
        return new LibraryStore(connection, readOnly: false, version: CurrentSchemaVersion);
    }

    /// <summary>Every stored entry, for seeding the in-memory library at start-up.</summary>
    public IReadOnlyList<LibraryEntry> LoadEntries()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Rows marked missing are included, carrying MissingSinceUtc, so callers decide how to
            // show them.
            command.CommandText = $"SELECT {Columns} FROM layouts";
            using var reader = command.ExecuteReader();
            var entries = new List<LibraryEntry>();
            while (reader.Read())
            {
                entries.Add(ReadEntry(reader));
            }

            return entries;
        }
    }

    /// <summary>Insert or update per entry, keyed on the canonical full path; every other column is
    /// taken from the entry.</summary>
    public void Upsert(IReadOnlyCollection<LibraryEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // An empty batch returns before taking the lock or opening a transaction.
        if (IsReadOnly || entries.Count == 0)
        {
            return;
        }

        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // TrimEntries turns the multi-line Columns text into bare names such as "root_id" and
            // "fingerprint".
            var names = Columns.Split(',', StringSplitOptions.TrimEntries);
            // Every column except the conflict key path is overwritten from the incoming row, as
            // in "title = excluded.title". This includes first_seen_utc and missing_since_utc, so
            // each entry must carry the values the caller wants kept.
            var update = string.Join(", ", names.Where(n => n != "path").Select(n => n + " = excluded." + n));
            command.CommandText =
                $"INSERT INTO layouts ({Columns}) VALUES ({string.Join(", ", names.Select(n => "$" + n))}) " +
                $"ON CONFLICT(path) DO UPDATE SET {update}";
            // The parameters are created once, each named "$" plus its column, starting as NULL.
            // Bind then only reassigns their values per entry.
            foreach (var name in names)
            {
                command.Parameters.Add(new SqliteParameter("$" + name, DBNull.Value));
            }

            foreach (var entry in entries)
            {
                // root_id is looked up per entry in the roots table inside the same transaction,
                // not taken from the entry. A root path with no roots row stores NULL.
                Bind(command, entry, RootId(entry.RootPath, transaction));
                command.ExecuteNonQuery();
            }

            // One commit for the whole batch: either every entry is written or, after an
            // exception, none is.
            transaction.Commit();
        }
    }

    /// <summary>Stamp the entries that vanished from disk since the last scan; only the first stamp wins,
    /// so the age reads from when the layout first went missing.</summary>
    public void MarkMissing(IReadOnlyCollection<string> paths, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (IsReadOnly || paths.Count == 0)
        {
            return;
        }

        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "UPDATE layouts SET missing_since_utc = $utc WHERE path = $path AND missing_since_utc IS NULL";
            command.Parameters.AddWithValue("$utc", Iso(utc));
            // One text parameter is reused for every path, while the stamp is bound once for the
            // whole batch.
            var path = command.Parameters.Add("$path", SqliteType.Text);
            foreach (var p in paths)
            {
                path.Value = p;
                command.ExecuteNonQuery();
            }

            transaction.Commit();
        }
    }

    /// <summary>Delete rows that have been missing since before the cutoff; returns how many went.</summary>
    public int PurgeMissingBefore(DateTime cutoffUtc)
    {
        if (IsReadOnly)
        {
            return 0;
        }

        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // This works because Iso writes every stamp in the same fixed-width round-trip UTC
            // form, so comparing the text orders by time. Rows with a NULL stamp are never
            // removed. Example: a row missing since 08:00 is purged by a cutoff of 09:00 the same
            // day; one missing since 10:00 stays.
            command.CommandText = "DELETE FROM layouts WHERE missing_since_utc IS NOT NULL AND missing_since_utc < $cutoff";
            command.Parameters.AddWithValue("$cutoff", Iso(cutoffUtc));
            return command.ExecuteNonQuery();
        }
    }

    /// <summary>Append the scan log and advance each root's last-scan marker.</summary>
    public void RecordScan(LibraryScanReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        if (IsReadOnly)
        {
            return;
        }

        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Both statements run from one command. The UPDATE has no WHERE, so every watched root
            // receives the report's finish time, whichever roots the scan covered.
            command.CommandText =
                "INSERT INTO scans (started_utc, finished_utc, opened_online_only, layouts_seen) " +
                "VALUES ($s, $f, $o, $n); UPDATE roots SET last_scan_utc = $f;";
            command.Parameters.AddWithValue("$s", Iso(report.StartedUtc));
            command.Parameters.AddWithValue("$f", Iso(report.FinishedUtc));
            command.Parameters.AddWithValue("$o", report.OpenedOnlineOnly);
            command.Parameters.AddWithValue("$n", report.LayoutsSeen);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>The most recent scan in the log, or `null` when none has run.</summary>
    public LibraryScanSummary? LastScan()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // "Most recent" means the highest id, the order rows were appended, not the latest
            // finish time.
            command.CommandText = "SELECT finished_utc, layouts_seen, opened_online_only FROM scans ORDER BY id DESC LIMIT 1";
            using var reader = command.ExecuteReader();
            return reader.Read()
                ? new LibraryScanSummary(ParseIso(reader.GetString(0)), reader.GetInt32(1), reader.GetInt32(2))
                : null;
        }
    }

    /// <summary>The recorded watch list, in path order.</summary>
    public IReadOnlyList<LibraryRoot> LoadRoots()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // ORDER BY uses the column's NOCASE collation, so the list is sorted ignoring case.
            command.CommandText = "SELECT path, recursive FROM roots ORDER BY path";
            using var reader = command.ExecuteReader();
            var roots = new List<LibraryRoot>();
            while (reader.Read())
            {
                // recursive is stored as 0 or 1 and read as a boolean; the third argument is
                // always false for stored roots.
                roots.Add(new LibraryRoot(reader.GetString(0), reader.GetInt64(1) != 0, false));
            }

            return roots;
        }
    }

    /// <summary>Add a folder to the watch list. Re-adding an existing path keeps its row and markers;
    /// layouts already recorded under that root path are re-pointed at the root's row.</summary>
    public void AddRoot(string path, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (IsReadOnly)
        {
            return;
        }

        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText =
                "INSERT INTO roots (path, recursive, added_utc) VALUES ($p, 1, $u) "
                + "ON CONFLICT(path) DO NOTHING; "
                + "UPDATE layouts SET root_id = (SELECT id FROM roots WHERE path = $p) WHERE root_path = $p;";
            command.Parameters.AddWithValue("$p", path);
            command.Parameters.AddWithValue("$u", Iso(utc));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Remove a folder and its rows. Favourites and history are left alone so re-adding the root
    /// restores them.</summary>
    public void RemoveRoot(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (IsReadOnly)
        {
            return;
        }

        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Only layouts and roots rows go. Owner rows are keyed by subject rather than root, so
            // favourites, history, tags, edits, decisions and shelf memberships remain. So do
            // play_checks, roms and layout_machines.
            command.CommandText = "DELETE FROM layouts WHERE root_path = $p; DELETE FROM roots WHERE path = $p;";
            command.Parameters.AddWithValue("$p", path);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Drop every layout row whose root folder is not among the watched folders and return how
    /// many went.</summary>
    public int ForgetRootsExcept(IEnumerable<string> watched)
    {
        ArgumentNullException.ThrowIfNull(watched);
        if (IsReadOnly)
        {
            return 0;
        }

        // The set ignores case, matching the NOCASE root_path column, so a watched "D:/Layouts"
        // keeps rows stored under "d:/layouts".
        var kept = new HashSet<string>(watched, StringComparer.OrdinalIgnoreCase);
        lock (_gate)
        {
            var roots = new List<string>();
            // All candidates are collected and the reader closed before any delete runs, so no
            // delete runs while the SELECT is still open.
            using (var read = _connection.CreateCommand())
            {
                read.CommandText = "SELECT DISTINCT root_path FROM layouts";
                using var reader = read.ExecuteReader();
                while (reader.Read())
                {
                    if (!kept.Contains(reader.GetString(0)))
                    {
                        roots.Add(reader.GetString(0));
                    }
                }
            }

            var removed = 0;
            // Each delete autocommits on its own, with no enclosing transaction. The roots table
            // is not touched, only layouts rows.
            foreach (var root in roots)
            {
                using var command = _connection.CreateCommand();
                command.CommandText = "DELETE FROM layouts WHERE root_path = $p";
                command.Parameters.AddWithValue("$p", root);
                removed += command.ExecuteNonQuery();
            }

            // The total deleted across every dropped root; 0 when every stored root is watched.
            return removed;
        }
    }

    /// <summary>Subjects (<see cref="LibrarySubject"/>) the owner favourited.</summary>
    public IReadOnlySet<string> LoadFavourites()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT subject FROM favourites";
            using var reader = command.ExecuteReader();
            // The set ignores case to match the NOCASE subject column, so in-memory lookups agree
            // with what the database treats as one subject.
            var favourites = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
            {
                favourites.Add(reader.GetString(0));
            }

            return favourites;
        }
    }

    /// <summary>Add or remove a layout version's favourite mark.</summary>
    public void SetFavourite(string layoutPath, bool favourite, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(layoutPath);
        if (IsReadOnly)
        {
            return;
        }

        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Removal deletes both the subject this path is written under now and the plain path key,
            // so a mark made before the layout was fingerprinted goes too.
            command.CommandText = favourite
                ? "INSERT INTO favourites (subject, added_utc) VALUES (" + SubjectOfPathSql + ", $u) "
                + "ON CONFLICT(subject) DO NOTHING"
                : "DELETE FROM favourites WHERE subject IN (" + SubjectOfPathSql + ", 'path:' || $p)";
            // $p feeds both subject spellings, while $u is read only by the insert. The insert
            // writes under the current subject alone, and an existing mark keeps its original
            // added_utc. Example of removal: a path favourited before fingerprinting sits under
            // "path:" plus the path. Once its layout has fingerprint abc, removal deletes both
            // "fp:abc" and that "path:" row.
            command.Parameters.AddWithValue("$p", layoutPath);
            command.Parameters.AddWithValue("$u", Iso(utc));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Play history keyed by subject.</summary>
    public IReadOnlyDictionary<string, LibraryHistory> LoadHistory()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT subject, last_opened_utc, times_opened, seconds_played FROM history";
            using var reader = command.ExecuteReader();
            var history = new Dictionary<string, LibraryHistory>(StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
            {
                // Columns are subject, last opening, count and seconds played, with seconds read
                // as 64-bit. The dictionary ignores case, matching the NOCASE key.
                var row = new LibraryHistory(reader.GetString(0), ParseIso(reader.GetString(1)), reader.GetInt32(2), reader.GetInt64(3));
                history[row.Subject] = row;
            }

            return history;
        }
    }

    /// <summary>Record an open: bump the count, bounded by <see cref="SameOpenWindow"/>.</summary>
    /// <remarks>An open within the window of the previous one only moves the last-opened time. The row
    /// is keyed by the layout's subject (<see cref="LibrarySubject"/>), like the other owner tables.</remarks>
    public void RecordOpened(string layoutPath, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(layoutPath);
        if (IsReadOnly)
        {
            return;
        }

        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // $since is utc minus SameOpenWindow. A new subject starts at one opening. On
            // conflict, last_opened_utc always moves to utc, but times_opened grows only when the
            // stored last opening is older than $since. Example: opens at 10:00:00, 10:01:30 and
            // 10:03:00 count once, since each is within two minutes of the one before. An open at
            // 10:06:00 counts as the second. The comparison works on Iso text, which orders by
            // time.
            command.CommandText =
                "INSERT INTO history (subject, last_opened_utc, times_opened) "
                + "VALUES (" + SubjectOfPathSql + ", $u, 1) "
                + "ON CONFLICT(subject) DO UPDATE SET "
                + "last_opened_utc = excluded.last_opened_utc, "
                + "times_opened = times_opened + (CASE WHEN last_opened_utc < $since THEN 1 ELSE 0 END)";
            command.Parameters.AddWithValue("$p", layoutPath);
            command.Parameters.AddWithValue("$u", Iso(utc));
            command.Parameters.AddWithValue("$since", Iso(utc - SameOpenWindow));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Move path-keyed owner rows onto the fingerprint subject of layouts that now have one,
    /// in one transaction. Returns the number of shelf memberships moved plus path-keyed rows deleted.</summary>
    public int FoldSubjects()
    {
        if (IsReadOnly)
        {
            return 0;
        }
        lock (_gate)
        {
            // Copies, moves and deletes share this transaction, so a failure leaves every
            // path-keyed row where it was.
            using var transaction = _connection.BeginTransaction();
            // fold_map is a TEMP table, private to this connection, created once and emptied on
            // every run. It maps "path:<path>" to "fp:<fingerprint>" for each layout that has a
            // fingerprint. Path is unique in layouts, so each ps appears once, while several paths
            // may share one fs.
            Execute(_connection,
                """
                CREATE TEMP TABLE IF NOT EXISTS fold_map (ps TEXT PRIMARY KEY COLLATE NOCASE, fs TEXT NOT NULL);
                DELETE FROM fold_map;
                INSERT OR IGNORE INTO fold_map (ps, fs) SELECT 'path:' || path AS ps, 'fp:' || fingerprint AS fs FROM layouts WHERE fingerprint IS NOT NULL;
                """,
                transaction);
            // Counts only memberships moved and rows deleted; the copy statements below add
            // nothing to it.
            var deleted = 0;
            // Copy onto the fingerprint subjects first; the path-keyed rows are deleted last.
            foreach (var sql in new[]
            {
                "INSERT INTO history (subject, last_opened_utc, times_opened, seconds_played) SELECT m.fs, MAX(h.last_opened_utc), SUM(h.times_opened), SUM(h.seconds_played) FROM history h JOIN fold_map m ON h.subject = m.ps WHERE 1 GROUP BY m.fs ON CONFLICT(subject) DO UPDATE SET last_opened_utc = MAX(last_opened_utc, excluded.last_opened_utc), times_opened = times_opened + excluded.times_opened, seconds_played = seconds_played + excluded.seconds_played",
                "INSERT INTO favourites (subject, added_utc) SELECT m.fs, MIN(f.added_utc) FROM favourites f JOIN fold_map m ON f.subject = m.ps WHERE 1 GROUP BY m.fs ON CONFLICT(subject) DO NOTHING",
                "INSERT OR IGNORE INTO user_edits (subject, field, value, edited_utc) SELECT m.fs, e.field, e.value, e.edited_utc FROM user_edits e JOIN fold_map m ON e.subject = m.ps",
                "INSERT OR IGNORE INTO match_decisions (subject, set_name, state, decided_utc) SELECT m.fs, d.set_name, d.state, d.decided_utc FROM match_decisions d JOIN fold_map m ON d.subject = m.ps",
                "INSERT OR IGNORE INTO tags (subject, tag, added_utc) SELECT m.fs, t.tag, t.added_utc FROM tags t JOIN fold_map m ON t.subject = m.ps",
            })
            {
                // History merges all path rows of one fingerprint into one: the latest opening and
                // summed counts and seconds, then added to any existing fp row. Example: path rows
                // (3 opens, 600 s) and (1, 60) plus an fp row (2, 100) give (6, 760). Favourites
                // take the earliest mark and keep an existing fp mark. Edits, decisions and tags
                // use INSERT OR IGNORE, so an existing fp row wins over the path one. WHERE 1 lets
                // SQLite read the trailing ON CONFLICT as an upsert rather than as part of the
                // join.
                Execute(_connection, sql, transaction);
            }
            using (var move = _connection.CreateCommand())
            {
                move.Transaction = transaction;
                // Memberships are re-keyed in place rather than copied and deleted. The key is
                // (shelf_id, path), so changing the subject cannot collide, and position and added
                // time stay as they were.
                move.CommandText = "UPDATE shelf_members SET subject = (SELECT fs FROM fold_map WHERE ps = shelf_members.subject) WHERE subject IN (SELECT ps FROM fold_map)";
                deleted += move.ExecuteNonQuery();
            }
            // Deletion comes after every copy, so no path row is dropped before its data has
            // landed under the fingerprint subject.
            foreach (var table in new[] { "history", "favourites", "user_edits", "match_decisions", "tags" })
            {
                using var delete = _connection.CreateCommand();
                delete.Transaction = transaction;
                delete.CommandText = "DELETE FROM " + table + " WHERE subject IN (SELECT ps FROM fold_map)";
                deleted += delete.ExecuteNonQuery();
            }
            transaction.Commit();
            // Example: two memberships moved, plus three history rows and one favourite deleted,
            // returns 6.
            return deleted;
        }
    }

    /// <summary>The user-defined shelf list in its stored order. Members load separately
    /// (<see cref="LoadShelfMembers"/>).</summary>
    public IReadOnlyList<LibraryUserShelf> LoadShelves()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // id breaks ties between shelves that share a position.
            command.CommandText = "SELECT id, name, kind, query, facets_json, launch_json, position, created_utc FROM shelves ORDER BY position, id";
            using var reader = command.ExecuteReader();
            var shelves = new List<LibraryUserShelf>();
            while (reader.Read())
            {
                // Facets pass through ReadFacets, which drops unknown facet names. launch_json is
                // NULL for a shelf without launch settings and becomes a null Launch.
                shelves.Add(new LibraryUserShelf
                {
                    Id = reader.GetInt64(0),
                    Name = reader.GetString(1),
                    Kind = (LibraryShelfKind)reader.GetInt32(2),
                    Query = reader.GetString(3),
                    Facets = ReadFacets(reader.GetString(4)),
                    Launch = reader.IsDBNull(5) ? null : JsonSerializer.Deserialize<LibraryShelfLaunch>(reader.GetString(5)),
                    Position = reader.GetInt32(6),
                    CreatedUtc = ParseIso(reader.GetString(7)),
                });
            }

            return shelves;
        }
    }

    /// <summary>Create a shelf at the end of the list; returns its id, or <c>null</c> when the name is
    /// already taken — the UNIQUE index is the authority.</summary>
    public long? CreateShelf(LibraryUserShelf shelf, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(shelf);
        if (IsReadOnly)
        {
            return null;
        }

        lock (_gate)
        {
            // The transaction is committed only when an id comes back. After a name clash it is
            // disposed uncommitted, so nothing is written.
            using var transaction = _connection.BeginTransaction();
            var id = InsertShelf(shelf, utc, transaction);
            if (id.HasValue)
            {
                transaction.Commit();
            }

            return id;
        }
    }

    /// <summary>
    /// Rewrites the name, query, facets and launch of one shelf found by id, leaving kind, position
    /// and creation time alone. Returns true only when exactly one row changed. It returns false
    /// when the id is absent or when the trimmed name clashes with another shelf's name ignoring
    /// case, which SQLite reports as a constraint error. Keeping a shelf's own name is not a clash.
    /// </summary>
    public bool UpdateShelf(LibraryUserShelf shelf)
    {
        ArgumentNullException.ThrowIfNull(shelf);
        if (IsReadOnly)
        {
            return false;
        }

        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "UPDATE shelves SET name = $n, query = $q, facets_json = $f, launch_json = $l WHERE id = $i";
            command.Parameters.AddWithValue("$i", shelf.Id);
            command.Parameters.AddWithValue("$n", shelf.Name.Trim());
            command.Parameters.AddWithValue("$q", shelf.Query);
            command.Parameters.AddWithValue("$f", WriteFacets(shelf.Facets));
            command.Parameters.AddWithValue("$l", shelf.Launch is null ? DBNull.Value : JsonSerializer.Serialize(shelf.Launch));
            try
            {
                return command.ExecuteNonQuery() == 1;
            }
            catch (SqliteException exception) when (exception.SqliteErrorCode == ConstraintError)
            {
                return false;
            }
        }
    }

    public void DeleteShelf(long id)
    {
        if (IsReadOnly)
        {
            return;
        }

        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "DELETE FROM shelves WHERE id = $i";
            command.Parameters.AddWithValue("$i", id);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Every membership across all shelves, ordered by shelf and position.</summary>
    public IReadOnlyList<LibraryShelfMember> LoadShelfMembers()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Positions grow from 0 per shelf and can have gaps after removals, so callers should
            // order by them rather than use them as indexes.
            command.CommandText = "SELECT shelf_id, subject, path, position, added_utc FROM shelf_members ORDER BY shelf_id, position";
            using var reader = command.ExecuteReader();
            var members = new List<LibraryShelfMember>();
            while (reader.Read())
            {
                members.Add(new LibraryShelfMember(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetInt32(3),
                    ParseIso(reader.GetString(4))));
            }

            return members;
        }
    }

    /// <summary>Append one membership at the end of a shelf. Already a member is not an error: the
    /// table is unique per (shelf, path), so the existing row is left untouched.</summary>
    public void AddShelfMember(long shelfId, string layoutPath, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(layoutPath);
        if (IsReadOnly)
        {
            return;
        }

        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // A single autocommitted statement, unlike the transactional batch in
            // ReplaceShelfMembers. The subject is fixed now from the layout's current fingerprint
            // state.
            command.CommandText = InsertMemberSql;
            command.Parameters.AddWithValue("$s", shelfId);
            command.Parameters.AddWithValue("$p", layoutPath);
            command.Parameters.AddWithValue("$u", Iso(utc));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Remove memberships in one transaction, matching each given value against either the
    /// member's subject or its path. Returns the rows actually removed.</summary>
    public int RemoveShelfMembers(long shelfId, IReadOnlyCollection<string> subjects, IReadOnlyCollection<string> paths)
    {
        ArgumentNullException.ThrowIfNull(subjects);
        ArgumentNullException.ThrowIfNull(paths);
        if (IsReadOnly)
        {
            return 0;
        }

        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // Each value is tried against both columns, so a caller may pass a subject such as
            // "fp:abc" or a raw path. A row already removed by an earlier value is not found
            // again, so each row counts once. Example: subject "fp:abc" and path "D:/x.gam" naming
            // the same membership remove 1.
            command.CommandText = "DELETE FROM shelf_members WHERE shelf_id = $s AND (subject = $v OR path = $v)";
            command.Parameters.AddWithValue("$s", shelfId);
            var value = command.Parameters.Add("$v", SqliteType.Text);
            var removed = 0;
            foreach (var spelling in subjects.Concat(paths))
            {
                value.Value = spelling;
                removed += command.ExecuteNonQuery();
            }

            transaction.Commit();
            return removed;
        }
    }

    /// <summary>Set a shelf to exactly these paths, in this order: an empty list empties it, and a
    /// repeated path is one membership. One transaction, so a shelf is always read out either fully
    /// old or fully new.</summary>
    public void ReplaceShelfMembers(long shelfId, IReadOnlyList<string> layoutPaths, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(layoutPaths);
        if (IsReadOnly)
        {
            return;
        }

        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using (var clear = _connection.CreateCommand())
            {
                clear.Transaction = transaction;
                // Clearing first also resets numbering: InsertMembers computes MAX(position) on
                // the emptied shelf, so the new list runs 0, 1, 2 in the given order. Example: [a,
                // b, a] stores a at 0 and b at 1, and the second a is ignored.
                clear.CommandText = "DELETE FROM shelf_members WHERE shelf_id = $s";
                clear.Parameters.AddWithValue("$s", shelfId);
                clear.ExecuteNonQuery();
            }

            InsertMembers(shelfId, layoutPaths, utc, transaction);
            transaction.Commit();
        }
    }

    /// <summary>Every tag, in subject order.</summary>
    public IReadOnlyList<LibraryTag> LoadTags()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT subject, tag, added_utc FROM tags ORDER BY subject, tag";
            using var reader = command.ExecuteReader();
            var tags = new List<LibraryTag>();
            while (reader.Read())
            {
                tags.Add(new LibraryTag(reader.GetString(0), reader.GetString(1), ParseIso(reader.GetString(2))));
            }

            return tags;
        }
    }

    /// <summary>Add or remove one tag. Idempotent both ways: re-adding an existing pair keeps its
    /// original stamp, and removing an absent one is a no-op.</summary>
    public void SetTag(string subject, string tag, bool on, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(tag);
        if (IsReadOnly)
        {
            return;
        }

        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Tags are stored exactly as passed, and the NOCASE columns make "Retro" and "retro"
            // the same pair on both insert and delete. Unlike favourites, the subject comes from
            // the caller, not from a path lookup.
            command.CommandText = on
                ? "INSERT INTO tags (subject, tag, added_utc) VALUES ($s, $t, $u) ON CONFLICT(subject, tag) DO NOTHING"
                : "DELETE FROM tags WHERE subject = $s AND tag = $t";
            command.Parameters.AddWithValue("$s", subject);
            command.Parameters.AddWithValue("$t", tag);
            // $u is bound on both branches; the delete does not read it.
            command.Parameters.AddWithValue("$u", Iso(utc));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Add to the seconds a layout has been played, creating the subject's history row when
    /// it has none yet.</summary>
    public void AddPlayTime(string layoutPath, TimeSpan played, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(layoutPath);
        // A zero or negative duration returns early without writing a row.
        if (IsReadOnly || played <= TimeSpan.Zero)
        {
            return;
        }

        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // A subject without history gets a row with times_opened 0 and last_opened_utc set to
            // utc, so play time alone never counts as an opening. An existing row only gains
            // seconds; its last opening and count stay.
            command.CommandText =
                "INSERT INTO history (subject, last_opened_utc, times_opened, seconds_played) "
                + "VALUES (" + SubjectOfPathSql + ", $u, 0, $s) "
                + "ON CONFLICT(subject) DO UPDATE SET seconds_played = seconds_played + excluded.seconds_played";
            command.Parameters.AddWithValue("$p", layoutPath);
            command.Parameters.AddWithValue("$u", Iso(utc));
            // The cast truncates, so 90.9 seconds adds 90.
            command.Parameters.AddWithValue("$s", (long)played.TotalSeconds);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Move the per-platform arcade libraries into ordinary list shelves, once. The marker and
    /// the moved memberships share the transaction, so a run can never be half-applied; a seed whose
    /// name is invalid or already taken is skipped and counted.</summary>
    public (int Moved, int Skipped) MigrateArcadeLibraries(IReadOnlyList<LibraryShelfSeed> seeds, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(seeds);
        // Nothing to move writes no marker.
        if (IsReadOnly || seeds.Count == 0)
        {
            return (0, 0);
        }

        lock (_gate)
        {
            // The marker check and every write share this transaction. An early return leaves it
            // uncommitted, and disposal rolls back a transaction that wrote nothing.
            using var transaction = _connection.BeginTransaction();
            using (var marker = _connection.CreateCommand())
            {
                marker.Transaction = transaction;
                marker.CommandText = "SELECT 1 FROM meta WHERE key = $k";
                marker.Parameters.AddWithValue("$k", ArcadeMovedKey);
                // ExecuteScalar returns null when no marker row exists.
                if (marker.ExecuteScalar() != null)
                {
                    return (0, 0);
                }
            }

            // A snapshot of existing names for LibraryShelfNames.Validate. Each created seed is
            // appended, so a later seed with the same name is skipped rather than failing on the
            // UNIQUE index.
            var taken = new List<string>();
            using (var existing = _connection.CreateCommand())
            {
                existing.Transaction = transaction;
                existing.CommandText = "SELECT name FROM shelves";
                using var reader = existing.ExecuteReader();
                while (reader.Read())
                {
                    taken.Add(reader.GetString(0));
                }
            }

            var moved = 0;
            var skipped = 0;
            foreach (var seed in seeds)
            {
                // A non-null result from Validate skips the seed without touching the database. A
                // name that passes but still collides makes InsertShelf return null, which also
                // counts as skipped. Created shelves are list shelves with the seed's name and
                // launch settings.
                var shelfId = LibraryShelfNames.Validate(seed.Name, taken) is not null
                    ? null
                    : InsertShelf(
                        new LibraryUserShelf { Id = 0, Name = seed.Name, Kind = LibraryShelfKind.List, Launch = seed.Launch },
                        utc,
                        transaction);
                if (shelfId is not { } shelfRowId)
                {
                    skipped++;
                    continue;
                }

                taken.Add(seed.Name);
                // Members join in the seed's path order; repeated paths are ignored by the shared
                // member insert.
                InsertMembers(shelfRowId, seed.Paths, utc, transaction);
                moved++;
            }

            // The marker is written even when every seed was skipped, so later calls return (0, 0)
            // at once.
            using (var record = _connection.CreateCommand())
            {
                record.Transaction = transaction;
                record.CommandText = "INSERT INTO meta (key, value) VALUES ($k, $v)";
                record.Parameters.AddWithValue("$k", ArcadeMovedKey);
                record.Parameters.AddWithValue("$v", Iso(utc));
                record.ExecuteNonQuery();
            }

            transaction.Commit();
            return (moved, skipped);
        }
    }

    /// <summary>Every hashed ROM file, keyed by path.</summary>
    public IReadOnlyDictionary<string, RomCacheEntry> LoadRomCache()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT path, size, mtime_utc, crc32, sha256 FROM roms";
            using var reader = command.ExecuteReader();
            var cache = new Dictionary<string, RomCacheEntry>(StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
            {
                // CRC-32 is stored as a non-negative 64-bit integer and cast back to uint:
                // 0xFFFFFFFF is kept as 4294967295, not a negative value. The size feeds both the
                // cache entry and the hash record.
                var size = reader.GetInt64(1);
                cache[reader.GetString(0)] = new RomCacheEntry(
                    reader.GetString(0),
                    size,
                    ParseIso(reader.GetString(2)),
                    new RomHash((uint)reader.GetInt64(3), reader.GetString(4), size));
            }

            return cache;
        }
    }

    /// <summary>Insert or refresh hashed ROM files, keyed by path.</summary>
    public void SaveRomCache(IReadOnlyCollection<RomCacheEntry> entries, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(entries);
        if (IsReadOnly || entries.Count == 0)
        {
            return;
        }

        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // An upsert on path: a re-hashed file replaces its size, mtime and both hashes.
            // hashed_utc becomes this batch's utc for every entry written.
            command.CommandText =
                "INSERT INTO roms (path, size, mtime_utc, crc32, sha256, hashed_utc) VALUES ($p, $s, $m, $c, $h, $u) "
                + "ON CONFLICT(path) DO UPDATE SET size = excluded.size, mtime_utc = excluded.mtime_utc, "
                + "crc32 = excluded.crc32, sha256 = excluded.sha256, hashed_utc = excluded.hashed_utc";
            var path = command.Parameters.Add("$p", SqliteType.Text);
            var size = command.Parameters.Add("$s", SqliteType.Integer);
            var modified = command.Parameters.Add("$m", SqliteType.Text);
            var crc = command.Parameters.Add("$c", SqliteType.Integer);
            var sha = command.Parameters.Add("$h", SqliteType.Text);
            command.Parameters.AddWithValue("$u", Iso(utc));
            foreach (var entry in entries)
            {
                path.Value = entry.Key;
                size.Value = entry.Size;
                modified.Value = Iso(entry.ModifiedUtc);
                crc.Value = (long)entry.Hash.Crc32;
                sha.Value = entry.Hash.Sha256;
                command.ExecuteNonQuery();
            }

            transaction.Commit();
        }
    }

    /// <summary>Write each layout's identity facts and replace its machine links.</summary>
    public void SaveIdentities(IReadOnlyCollection<LayoutIdentity> identities, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(identities);
        if (IsReadOnly || identities.Count == 0)
        {
            return;
        }

        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using var update = _connection.CreateCommand();
            update.Transaction = transaction;
            // The command carries two statements: update the layout's identity columns, then
            // delete all its machine links, so the inserts below rebuild the link set from
            // scratch. A null fingerprint clears the column, and SubjectOfPathSql then answers
            // "path:" for that layout again. A path with no layouts row updates nothing, but its
            // links are still written.
            update.CommandText =
                "UPDATE layouts SET identity_state = $s, fingerprint = $f, missing_roms_json = $m, cloud_rom_bytes = $b WHERE path = $p; "
                + "DELETE FROM layout_machines WHERE layout_path = $p;";
            var path = update.Parameters.Add("$p", SqliteType.Text);
            var state = update.Parameters.Add("$s", SqliteType.Integer);
            var fingerprint = update.Parameters.Add("$f", SqliteType.Text);
            var missing = update.Parameters.Add("$m", SqliteType.Text);
            var cloudBytes = update.Parameters.Add("$b", SqliteType.Integer);
            using var machine = _connection.CreateCommand();
            machine.Transaction = transaction;
            // machines keeps the first game_rom_count and first_seen_utc recorded for a
            // fingerprint. layout_machines is keyed by (layout_path, variant_id), so a variant
            // repeated within one identity keeps its last fingerprint.
            machine.CommandText =
                "INSERT INTO machines (fingerprint, game_rom_count, first_seen_utc) VALUES ($f, $n, $u) ON CONFLICT(fingerprint) DO NOTHING; "
                + "INSERT OR REPLACE INTO layout_machines (layout_path, variant_id, fingerprint) VALUES ($p, $v, $f);";
            var machinePath = machine.Parameters.Add("$p", SqliteType.Text);
            var variant = machine.Parameters.Add("$v", SqliteType.Text);
            var machineFingerprint = machine.Parameters.Add("$f", SqliteType.Text);
            var gameRoms = machine.Parameters.Add("$n", SqliteType.Integer);
            machine.Parameters.AddWithValue("$u", Iso(utc));
            foreach (var identity in identities)
            {
                path.Value = identity.LayoutPath;
                state.Value = (int)identity.State;
                fingerprint.Value = identity.Fingerprint ?? (object)DBNull.Value;
                // An empty missing list is stored as NULL, the same convention Bind uses, and
                // ReadEntry maps NULL back to an empty list.
                missing.Value = identity.MissingRoms.Count != 0 ? JsonSerializer.Serialize(identity.MissingRoms) : DBNull.Value;
                cloudBytes.Value = identity.CloudRomBytes;
                update.ExecuteNonQuery();
                foreach (var layoutMachine in identity.Machines)
                {
                    machinePath.Value = identity.LayoutPath;
                    variant.Value = layoutMachine.VariantId;
                    machineFingerprint.Value = layoutMachine.Fingerprint;
                    gameRoms.Value = layoutMachine.GameRomCount;
                    machine.ExecuteNonQuery();
                }
            }

            transaction.Commit();
        }
    }

    /// <summary>Every (layout path, variant, fingerprint) link, in path and variant order.</summary>
    public IReadOnlyList<(string, string, string)> LoadLayoutMachines()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT layout_path, variant_id, fingerprint FROM layout_machines ORDER BY layout_path, variant_id";
            using var reader = command.ExecuteReader();
            var links = new List<(string, string, string)>();
            while (reader.Read())
            {
                links.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
            }

            return links;
        }
    }

    /// <summary>Replace the whole DAT catalogue. Sets whose name repeats are stored once, first
    /// occurrence wins.</summary>
    public void ReplaceCatalogue(DatCatalogueInfo info, IReadOnlyList<DatSet> sets)
    {
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(sets);
        if (IsReadOnly)
        {
            return;
        }

        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            // Child ROM rows are deleted before their sets. Matches are left in place here, unlike
            // in RemoveCatalogue.
            Execute(_connection, "DELETE FROM dat_roms; DELETE FROM dat_sets; DELETE FROM dat_catalogue;", transaction);
            using var setCommand = _connection.CreateCommand();
            setCommand.Transaction = transaction;
            setCommand.CommandText = "INSERT INTO dat_sets (name, title, maker, tags, is_club) VALUES ($n, $t, $m, $g, $c) RETURNING id";
            var setName = setCommand.Parameters.Add("$n", SqliteType.Text);
            var title = setCommand.Parameters.Add("$t", SqliteType.Text);
            var maker = setCommand.Parameters.Add("$m", SqliteType.Text);
            var tags = setCommand.Parameters.Add("$g", SqliteType.Text);
            var isClub = setCommand.Parameters.Add("$c", SqliteType.Integer);
            using var romCommand = _connection.CreateCommand();
            romCommand.Transaction = transaction;
            romCommand.CommandText = "INSERT INTO dat_roms (set_id, name, size, crc32) VALUES ($i, $n, $s, $c)";
            var setId = romCommand.Parameters.Add("$i", SqliteType.Integer);
            var romName = romCommand.Parameters.Add("$n", SqliteType.Text);
            var romSize = romCommand.Parameters.Add("$s", SqliteType.Integer);
            var romCrc = romCommand.Parameters.Add("$c", SqliteType.Integer);
            // Ordinal comparison matches the BINARY default collation on dat_sets.name. Names
            // differing only in case are both kept, and the first exact repeat wins.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var romCount = 0;
            foreach (var datSet in sets)
            {
                if (!seen.Add(datSet.Name))
                {
                    continue;
                }

                setName.Value = datSet.Name;
                title.Value = datSet.Title ?? (object)DBNull.Value;
                maker.Value = datSet.Maker ?? (object)DBNull.Value;
                tags.Value = JsonSerializer.Serialize(datSet.Tags);
                isClub.Value = datSet.IsClub ? 1 : 0;
                // RETURNING id yields the new set's key, which every ROM row of that set
                // references.
                var id = (long)setCommand.ExecuteScalar()!;
                foreach (var rom in datSet.Roms)
                {
                    setId.Value = id;
                    romName.Value = rom.Name;
                    romSize.Value = rom.Size;
                    // CRC-32 is widened to long so the full unsigned range stays positive.
                    romCrc.Value = (long)rom.Crc32;
                    romCommand.ExecuteNonQuery();
                    romCount++;
                }
            }

            // id is fixed at 1; CHECK (id = 1) allows only this one header row, deleted just
            // above.
            using var catalogue = _connection.CreateCommand();
            catalogue.Transaction = transaction;
            catalogue.CommandText =
                "INSERT INTO dat_catalogue (id, path, size, mtime_utc, description, version, author, dated, set_count, rom_count, imported_utc) "
                + "VALUES (1, $p, $s, $m, $d, $v, $a, $t, $n, $r, $u)";
            catalogue.Parameters.AddWithValue("$p", info.Path);
            catalogue.Parameters.AddWithValue("$s", info.Size);
            catalogue.Parameters.AddWithValue("$m", Iso(info.ModifiedUtc));
            catalogue.Parameters.AddWithValue("$d", info.Description ?? (object)DBNull.Value);
            catalogue.Parameters.AddWithValue("$v", info.Version ?? (object)DBNull.Value);
            catalogue.Parameters.AddWithValue("$a", info.Author ?? (object)DBNull.Value);
            catalogue.Parameters.AddWithValue("$t", info.Dated is { } dated
                ? dated.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : DBNull.Value);
            // Counts reflect what was stored, not what was passed. Example: sets A with 2 ROMs, B
            // with 1 and a second A with 5 give set_count 2 and rom_count 3.
            catalogue.Parameters.AddWithValue("$n", seen.Count);
            catalogue.Parameters.AddWithValue("$r", romCount);
            catalogue.Parameters.AddWithValue("$u", Iso(info.ImportedUtc));
            catalogue.ExecuteNonQuery();
            transaction.Commit();
        }
    }

    /// <summary>Drop the DAT catalogue together with every match scored against it.</summary>
    public void RemoveCatalogue()
    {
        if (IsReadOnly)
        {
            return;
        }

        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            // Match decisions are kept; only the catalogue and the matches scored against it go.
            Execute(_connection, "DELETE FROM dat_roms; DELETE FROM dat_sets; DELETE FROM dat_catalogue; DELETE FROM matches;", transaction);
            transaction.Commit();
        }
    }

    /// <summary>The imported catalogue's header, or <c>null</c> when none is imported.</summary>
    public DatCatalogueInfo? LoadCatalogueInfo()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText =
                "SELECT path, size, mtime_utc, description, version, author, dated, set_count, rom_count, imported_utc FROM dat_catalogue WHERE id = 1";
            using var reader = command.ExecuteReader();
            // No header row means no catalogue is imported.
            if (!reader.Read())
            {
                return null;
            }

            return new DatCatalogueInfo
            {
                Path = reader.GetString(0),
                Size = reader.GetInt64(1),
                ModifiedUtc = ParseIso(reader.GetString(2)),
                Description = reader.IsDBNull(3) ? null : reader.GetString(3),
                Version = reader.IsDBNull(4) ? null : reader.GetString(4),
                Author = reader.IsDBNull(5) ? null : reader.GetString(5),
                Dated = reader.IsDBNull(6)
                    ? null
                    : DateOnly.ParseExact(reader.GetString(6), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None),
                SetCount = reader.GetInt32(7),
                RomCount = reader.GetInt32(8),
                ImportedUtc = ParseIso(reader.GetString(9)),
            };
        }
    }

    /// <summary>The whole imported catalogue with its sets and ROMs, or <c>null</c> when none is
    /// imported.</summary>
    public DatCatalogue? LoadCatalogue()
    {
        // The header is read under its own lock first. A missing header returns null before any
        // set or ROM is read.
        var info = LoadCatalogueInfo();
        if (info is null)
        {
            return null;
        }

        lock (_gate)
        {
            var roms = new Dictionary<long, List<DatRom>>();
            using (var romCommand = _connection.CreateCommand())
            {
                // ROMs are grouped per set id here, then attached to their sets in the second
                // query.
                romCommand.CommandText = "SELECT set_id, name, size, crc32 FROM dat_roms ORDER BY rowid";
                using var reader = romCommand.ExecuteReader();
                while (reader.Read())
                {
                    if (!roms.TryGetValue(reader.GetInt64(0), out var list))
                    {
                        list = new List<DatRom>();
                        roms[reader.GetInt64(0)] = list;
                    }

                    list.Add(new DatRom(reader.GetString(1), reader.GetInt64(2), (uint)reader.GetInt64(3)));
                }
            }

            var sets = new List<DatSet>();
            using (var setCommand = _connection.CreateCommand())
            {
                setCommand.CommandText = "SELECT id, name, title, maker, tags, is_club FROM dat_sets ORDER BY id";
                using var reader = setCommand.ExecuteReader();
                while (reader.Read())
                {
                    // A set with no ROM rows gets an empty list. Tags are stored as a JSON array,
                    // and a JSON null reads as empty.
                    sets.Add(new DatSet
                    {
                        Name = reader.GetString(1),
                        Title = reader.GetString(2),
                        Maker = reader.IsDBNull(3) ? null : reader.GetString(3),
                        Tags = JsonSerializer.Deserialize<string[]>(reader.GetString(4)) ?? [],
                        IsClub = reader.GetInt64(5) != 0,
                        Roms = roms.TryGetValue(reader.GetInt64(0), out var list) ? list : new List<DatRom>(),
                    });
                }
            }

            return new DatCatalogue(info, sets);
        }
    }

    /// <summary>Store scored matches by subject; <paramref name="replaceAll"/> clears the old ones
    /// first.</summary>
    public void SaveMatches(IReadOnlyDictionary<string, DatMatch> matches, bool replaceAll, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(matches);
        if (IsReadOnly)
        {
            return;
        }

        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            // Without replaceAll, subjects absent from this batch keep their earlier matches. With
            // it, the delete and the new rows commit together.
            if (replaceAll)
            {
                Execute(_connection, "DELETE FROM matches", transaction);
            }

            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // INSERT OR REPLACE on the subject key overwrites the whole row. scored_utc is the
            // batch's utc for every match.
            command.CommandText =
                "INSERT OR REPLACE INTO matches (subject, verdict, set_name, candidates_json, scored_utc) VALUES ($s, $v, $n, $c, $u)";
            var subjectParameter = command.Parameters.Add("$s", SqliteType.Text);
            var verdict = command.Parameters.Add("$v", SqliteType.Integer);
            var setName = command.Parameters.Add("$n", SqliteType.Text);
            var candidates = command.Parameters.Add("$c", SqliteType.Text);
            command.Parameters.AddWithValue("$u", Iso(utc));
            foreach (var (subject, match) in matches)
            {
                subjectParameter.Value = subject;
                verdict.Value = (int)match.Verdict;
                setName.Value = match.SetName ?? (object)DBNull.Value;
                candidates.Value = JsonSerializer.Serialize(match.Candidates);
                command.ExecuteNonQuery();
            }

            transaction.Commit();
        }
    }

    /// <summary>Every scored match, keyed by subject.</summary>
    public IReadOnlyDictionary<string, DatMatch> LoadMatches()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT subject, verdict, set_name, candidates_json FROM matches";
            using var reader = command.ExecuteReader();
            var matches = new Dictionary<string, DatMatch>(StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
            {
                // Candidates are a JSON array of set names, and a JSON null reads as empty.
                matches[reader.GetString(0)] = new DatMatch(
                    (DatVerdict)reader.GetInt32(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    JsonSerializer.Deserialize<string[]>(reader.GetString(3)) ?? []);
            }

            return matches;
        }
    }

    /// <summary>Record the owner's decision on one candidate set; a <c>null</c> state clears it.</summary>
    public void SetDecision(string subject, string setName, MatchDecisionState? state, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(setName);
        if (IsReadOnly)
        {
            return;
        }

        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // The state is stored as its integer value. $t and $u are bound on both branches and
            // ignored by the delete. Replacing a row also refreshes decided_utc.
            command.CommandText = state is null
                ? "DELETE FROM match_decisions WHERE subject = $s AND set_name = $n"
                : "INSERT OR REPLACE INTO match_decisions (subject, set_name, state, decided_utc) VALUES ($s, $n, $t, $u)";
            command.Parameters.AddWithValue("$s", subject);
            command.Parameters.AddWithValue("$n", setName);
            command.Parameters.AddWithValue("$t", state.HasValue ? (int)state.Value : 0);
            command.Parameters.AddWithValue("$u", Iso(utc));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Every recorded match decision.</summary>
    public IReadOnlyList<LibraryMatchDecision> LoadDecisions()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT subject, set_name, state, decided_utc FROM match_decisions";
            using var reader = command.ExecuteReader();
            var decisions = new List<LibraryMatchDecision>();
            while (reader.Read())
            {
                decisions.Add(new LibraryMatchDecision(
                    reader.GetString(0),
                    reader.GetString(1),
                    (MatchDecisionState)reader.GetInt32(2),
                    ParseIso(reader.GetString(3))));
            }

            return decisions;
        }
    }

    /// <summary>Set or clear one user-edited field; a blank value clears it.</summary>
    public void SetEdit(string subject, LibraryEditField field, string? value, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(subject);
        if (IsReadOnly)
        {
            return;
        }

        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // A whitespace-only value counts as blank, so "  " deletes the field. Fields are
            // stored by enum name, which LoadEdits parses back. Stored values are trimmed, so "
            // Gold  " becomes "Gold".
            command.CommandText = string.IsNullOrWhiteSpace(value)
                ? "DELETE FROM user_edits WHERE subject = $s AND field = $f"
                : "INSERT OR REPLACE INTO user_edits (subject, field, value, edited_utc) VALUES ($s, $f, $v, $u)";
            command.Parameters.AddWithValue("$s", subject);
            command.Parameters.AddWithValue("$f", field.ToString());
            command.Parameters.AddWithValue("$v", value?.Trim() ?? string.Empty);
            command.Parameters.AddWithValue("$u", Iso(utc));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Every user edit whose field this build knows.</summary>
    public IReadOnlyList<LibraryUserEdit> LoadEdits()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT subject, field, value, edited_utc FROM user_edits";
            using var reader = command.ExecuteReader();
            var edits = new List<LibraryUserEdit>();
            while (reader.Read())
            {
                // Rows with a field name that does not parse are skipped rather than failing the
                // load. Import stores any non-blank field name, so such rows can exist.
                if (Enum.TryParse<LibraryEditField>(reader.GetString(1), out var field))
                {
                    edits.Add(new LibraryUserEdit(reader.GetString(0), field, reader.GetString(2), ParseIso(reader.GetString(3))));
                }
            }

            return edits;
        }
    }

    /// <summary>Insert or replace play-check results, keyed by path.</summary>
    public void SavePlayChecks(IReadOnlyCollection<LibraryPlayCheck> checks)
    {
        ArgumentNullException.ThrowIfNull(checks);
        if (IsReadOnly || checks.Count == 0)
        {
            return;
        }

        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "INSERT OR REPLACE INTO play_checks (path, stage, detail, board_key, file_mtime_utc, checked_utc, linked) "
                + "VALUES ($p, $s, $d, $b, $m, $c, $l)";
            // Seven parameters are created once with NULL values and reassigned by name for each
            // check.
            foreach (var name in new[] { "$p", "$s", "$d", "$b", "$m", "$c", "$l" })
            {
                command.Parameters.Add(new SqliteParameter(name, DBNull.Value));
            }

            foreach (var check in checks)
            {
                command.Parameters["$p"].Value = check.Path;
                // The stage is stored by name through StageName and read back with ParseStage. A
                // null detail, board key or linked name becomes NULL.
                command.Parameters["$s"].Value = LibraryPlayCheck.StageName(check.Stage);
                command.Parameters["$d"].Value = check.Detail ?? (object)DBNull.Value;
                command.Parameters["$b"].Value = check.BoardKey ?? (object)DBNull.Value;
                command.Parameters["$m"].Value = Iso(check.FileModifiedUtc);
                command.Parameters["$c"].Value = Iso(check.CheckedUtc);
                command.Parameters["$l"].Value = LinkedUnits.Name(check.Linked) ?? (object)DBNull.Value;
                command.ExecuteNonQuery();
            }

            transaction.Commit();
        }
    }

    /// <summary>Every play-check result with a stage this build knows, keyed by path.</summary>
    public IReadOnlyDictionary<string, LibraryPlayCheck> LoadPlayChecks()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT path, stage, detail, board_key, file_mtime_utc, checked_utc, linked FROM play_checks";
            using var reader = command.ExecuteReader();
            var checks = new Dictionary<string, LibraryPlayCheck>(StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
            {
                // A row whose stage name does not parse is skipped.
                if (LibraryPlayCheck.ParseStage(reader.GetString(1)) is not { } stage)
                {
                    continue;
                }

                var path = reader.GetString(0);
                checks[path] = new LibraryPlayCheck(
                    path,
                    stage,
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    ParseIso(reader.GetString(4)),
                    ParseIso(reader.GetString(5)),
                    LinkedUnits.Parse(reader.IsDBNull(6) ? null : reader.GetString(6)));
            }

            return checks;
        }
    }

    public void Dispose()
    {
        // Taking the lock waits for any call in progress before the connection closes.
        lock (_gate)
        {
            _connection.Dispose();
        }
    }

    /// <summary>
    /// Shared by CreateShelf and MigrateArcadeLibraries, running in the caller's transaction. The
    /// shelf goes after every existing one: MAX(position) + 1, or 0 for the first. Its name is
    /// trimmed, and RETURNING id yields the new key. A constraint violation, in practice the
    /// case-insensitive UNIQUE name, returns null instead of throwing, and the caller decides
    /// whether to commit.
    /// </summary>
    private long? InsertShelf(LibraryUserShelf shelf, DateTime utc, SqliteTransaction transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "INSERT INTO shelves (name, kind, query, facets_json, launch_json, position, created_utc) "
            + "VALUES ($n, $k, $q, $f, $l, (SELECT COALESCE(MAX(position), -1) + 1 FROM shelves), $u) RETURNING id";
        command.Parameters.AddWithValue("$n", shelf.Name.Trim());
        command.Parameters.AddWithValue("$k", (int)shelf.Kind);
        command.Parameters.AddWithValue("$q", shelf.Query);
        command.Parameters.AddWithValue("$f", WriteFacets(shelf.Facets));
        command.Parameters.AddWithValue("$l", shelf.Launch is null ? DBNull.Value : JsonSerializer.Serialize(shelf.Launch));
        command.Parameters.AddWithValue("$u", Iso(utc));
        try
        {
            return (long)command.ExecuteScalar()!;
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == ConstraintError)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs the shared member insert once per path on one command, inside the caller's transaction.
    /// Each new path takes the next position on the shelf; a path already present is skipped.
    /// </summary>
    private void InsertMembers(long shelfId, IReadOnlyList<string> layoutPaths, DateTime utc, SqliteTransaction transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = InsertMemberSql;
        command.Parameters.AddWithValue("$s", shelfId);
        command.Parameters.AddWithValue("$u", Iso(utc));
        var path = command.Parameters.Add("$p", SqliteType.Text);
        foreach (var member in layoutPaths)
        {
            path.Value = member;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reads facets_json as a list of stages, each mapping facet names to values. It drops names
    /// that do not parse, numeric names that are not defined, empty value lists and any stage left
    /// empty. So a stage holding only an unknown facet disappears entirely. Malformed JSON throws
    /// here, whereas RawFacets returns an empty list.
    /// </summary>
    private static IReadOnlyList<IReadOnlyDictionary<LibraryFacet, IReadOnlyList<string>>> ReadFacets(string json)
    {
        var stages = new List<IReadOnlyDictionary<LibraryFacet, IReadOnlyList<string>>>();
        foreach (var raw in JsonSerializer.Deserialize<List<Dictionary<string, string[]>>>(json) ?? [])
        {
            var stage = new Dictionary<LibraryFacet, IReadOnlyList<string>>();
            foreach (var (name, values) in raw)
            {
                if (Enum.TryParse<LibraryFacet>(name, out var facet) && Enum.IsDefined(facet) && values is { Length: > 0 })
                {
                    stage[facet] = values;
                }
            }

            if (stage.Count > 0)
            {
                stages.Add(stage);
            }
        }

        return stages;
    }

    /// <summary>
    /// Writes each stage as a name-to-array object keyed by enum name and drops empty stages, so a
    /// list of only empty stages writes "[]".
    /// </summary>
    private static string WriteFacets(IReadOnlyList<IReadOnlyDictionary<LibraryFacet, IReadOnlyList<string>>> facets) =>
        JsonSerializer.Serialize(facets
            .Where(stage => stage.Count > 0)
            .Select(stage => stage.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value.ToArray()))
            .ToList());

    private static SqliteConnection Connect(string path, SqliteOpenMode mode)
    {
        // Pooling is off, so disposing a connection releases the file at once. DefaultTimeout is
        // the command timeout in seconds.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            Pooling = false,
            DefaultTimeout = 5,
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        // Wait up to five seconds for another writer instead of failing at once with SQLITE_BUSY.
        Execute(connection, "PRAGMA busy_timeout = 5000;");
        return connection;
    }

    private static int ReadVersion(string path)
    {
        // Opened and disposed inside this method, so reading the version leaves no connection
        // behind.
        using var connection = Connect(path, SqliteOpenMode.ReadOnly);
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version";
        // user_version comes back as a 64-bit integer and is narrowed to int; an unstamped file
        // reads 0.
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Runs SQL that returns no rows, optionally inside a transaction. Microsoft.Data.Sqlite
    /// executes every statement in a multi-statement text, which the migration scripts and the
    /// multi-statement commands above rely on.
    /// </summary>
    private static void Execute(SqliteConnection connection, string sql, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// SQLite's primary result code for a constraint violation. It turns a shelf name clash into
    /// null or false rather than an exception.
    /// </summary>
    private const int ConstraintError = 19;

    /// <summary>How many suffixed names an imported shelf may try after its own.</summary>
    private const int ImportedNameTries = 20;

    /// <summary>
    /// The length ImportedNames keeps each suffixed name within.
    /// </summary>
    private const int ShelfNameMaxLength = 60;

    /// <summary>
    /// Finds the roots row for an entry's root path, matching case-insensitively through NOCASE. A
    /// missing row makes ExecuteScalar return null, which becomes a NULL root_id.
    /// </summary>
    private long? RootId(string rootPath, SqliteTransaction transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT id FROM roots WHERE path = $p";
        command.Parameters.AddWithValue("$p", rootPath);
        return command.ExecuteScalar() is long id ? id : null;
    }

    /// <summary>
    /// Assigns one value per column to the parameters Upsert created, so each name given to p must
    /// be a column in Columns. Null becomes DBNull and booleans are stored as 1 or 0. GamDxKey
    /// keeps three states: NULL, 0 or 1. RomFiles is always JSON, while a null GameRomFiles and an
    /// empty MissingRoms are stored as NULL.
    /// </summary>
    private static void Bind(SqliteCommand command, LibraryEntry e, long? rootId)
    {
        void p(string name, object? value) => command.Parameters["$" + name].Value = value ?? DBNull.Value;
        p("root_id", rootId);
        p("root_path", e.RootPath);
        p("path", e.Path);
        p("kind", (int)e.Kind);
        p("ext", e.Extension);
        p("size", e.Size);
        p("mtime_utc", Iso(e.ModifiedUtc));
        p("first_seen_utc", Iso(e.FirstSeenUtc));
        p("missing_since_utc", e.MissingSinceUtc is { } at ? Iso(at) : null);
        p("is_archive", e.IsArchive ? 1 : 0);
        p("in_cloud", e.InCloud ? 1 : 0);
        p("cloud_bytes", e.CloudBytes);
        p("board_key", e.BoardKey);
        p("system", e.System);
        p("title", e.Title);
        p("title_source", (int)e.TitleSource);
        p("maker", e.Maker);
        p("maker_source", (int)e.MakerSource);
        p("jackpot_pence", e.JackpotPence);
        p("jackpot_label", e.JackpotLabel);
        p("stake_pence", e.StakePence);
        p("is_dx", e.IsDx ? 1 : 0);
        p("is_classic", e.IsClassic ? 1 : 0);
        p("is_club", e.IsClub ? 1 : 0);
        p("credit", e.Credit);
        p("gam_dx", e.GamDxKey is { } gam ? (gam ? 1 : 0) : null);
        p("mfme_played", e.MfmePlayed);
        p("mfme_total_in", e.MfmeTotalIn);
        p("mfme_total_out", e.MfmeTotalOut);
        p("mfme_saved_utc", e.MfmeSavedUtc is { } saved ? Iso(saved) : null);
        p("layout_file", e.LayoutFile);
        p("rom_files_json", JsonSerializer.Serialize(e.RomFiles));
        p("header_read", e.HeaderRead ? 1 : 0);
        p("game_roms_json", e.GameRomFiles is { } game ? JsonSerializer.Serialize(game) : null);
        p("identity_state", (int)e.IdentityState);
        p("missing_roms_json", e.MissingRoms.Count == 0 ? null : JsonSerializer.Serialize(e.MissingRoms));
        p("cloud_rom_bytes", e.CloudRomBytes);
        p("fingerprint", e.Fingerprint);
    }

    /// <summary>
    /// Reads by index in Columns order, so index 0 (root_id) is skipped and 37 is the fingerprint.
    /// Each NULL maps back to the form Bind wrote: NULL gam_dx becomes null, NULL missing_roms_json
    /// an empty list, and a JSON null RomFiles an empty array.
    /// </summary>
    private static LibraryEntry ReadEntry(SqliteDataReader r)
    {
        static string? NullableText(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
        static int? NullableInt(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetInt32(i);
        static long? NullableLong(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetInt64(i);
        static bool TrueFalse(SqliteDataReader r, int i) => r.GetInt64(i) != 0;
        static DateTime? NullableTime(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : ParseIso(r.GetString(i));

        var entry = new LibraryEntry
        {
            RootPath = r.GetString(1),
            Path = r.GetString(2),
            Kind = (LibraryEntryKind)r.GetInt32(3),
            Extension = r.GetString(4),
            Size = r.GetInt64(5),
            ModifiedUtc = ParseIso(r.GetString(6)),
            FirstSeenUtc = ParseIso(r.GetString(7)),
            MissingSinceUtc = NullableTime(r, 8),
            IsArchive = TrueFalse(r, 9),
            InCloud = TrueFalse(r, 10),
            CloudBytes = r.GetInt64(11),
            BoardKey = NullableText(r, 12),
            System = NullableText(r, 13),
            Title = r.GetString(14),
            TitleSource = (LibraryFieldSource)r.GetInt32(15),
            Maker = NullableText(r, 16),
            MakerSource = (LibraryFieldSource)r.GetInt32(17),
            JackpotPence = NullableInt(r, 18),
            JackpotLabel = NullableText(r, 19),
            StakePence = NullableInt(r, 20),
            IsDx = TrueFalse(r, 21),
            IsClassic = TrueFalse(r, 22),
            IsClub = TrueFalse(r, 23),
            Credit = NullableText(r, 24),
            GamDxKey = NullableLong(r, 25) is { } gam ? gam != 0 : null,
            MfmePlayed = NullableInt(r, 26),
            MfmeTotalIn = NullableLong(r, 27),
            MfmeTotalOut = NullableLong(r, 28),
            MfmeSavedUtc = NullableTime(r, 29),
            LayoutFile = NullableText(r, 30),
            RomFiles = JsonSerializer.Deserialize<string[]>(r.GetString(31)) ?? [],
            HeaderRead = TrueFalse(r, 32),
            GameRomFiles = NullableText(r, 33) is { } game ? JsonSerializer.Deserialize<string[]>(game) : null,
            IdentityState = (IdentityState)r.GetInt32(34),
            MissingRoms = NullableText(r, 35) is { } missing ? JsonSerializer.Deserialize<string[]>(missing) ?? [] : [],
            CloudRomBytes = r.GetInt64(36),
            Fingerprint = NullableText(r, 37),
        };
        return entry;
    }

    /// <summary>
    /// Local times are converted to UTC, while Unspecified ones are taken as UTC and only
    /// relabelled. The "O" format then writes the fixed-width pattern yyyy-MM-ddTHH:mm:ss.fffffffZ,
    /// so comparing the text in SQL matches time order.
    /// </summary>
    private static string Iso(DateTime utc) =>
        DateTime.SpecifyKind(utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc, DateTimeKind.Utc)
            .ToString("O", CultureInfo.InvariantCulture);
    /// <summary>
    /// RoundtripKind reads the trailing Z back as DateTimeKind.Utc, so values pass through Iso and
    /// back unchanged.
    /// </summary>
    private static DateTime ParseIso(string text) =>
        DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>Everything the owner recorded, as one plain value — roots, favourites, history, tags,
    /// edits, match decisions, and user shelves with their members.</summary>
    public LibraryExport Export(DateTime utc)
    {
        // Everything is read under one lock, and the Load helpers called here take the same lock
        // again, which the re-entrant Monitor allows. Nothing is written, so a read-only store can
        // export too.
        lock (_gate)
        {
            var favourites = new List<ExportedFavourite>();
            ReadRows("SELECT subject, added_utc FROM favourites ORDER BY subject",
                r => favourites.Add(new ExportedFavourite(r.GetString(0), ParseIso(r.GetString(1)))));
            var edits = new List<ExportedEdit>();
            ReadRows("SELECT subject, field, value, edited_utc FROM user_edits ORDER BY subject, field",
                r => edits.Add(new ExportedEdit(r.GetString(0), r.GetString(1), r.GetString(2), ParseIso(r.GetString(3)))));
            var decisions = new List<ExportedDecision>();
            ReadRows("SELECT subject, set_name, state, decided_utc FROM match_decisions ORDER BY subject, set_name",
                r =>
                {
                    var state = (MatchDecisionState)r.GetInt32(2);
                    // Stored states that MatchDecisionState does not define are left out, because
                    // decisions are exported by name.
                    if (Enum.IsDefined(state))
                    {
                        decisions.Add(new ExportedDecision(r.GetString(0), r.GetString(1), state.ToString(), ParseIso(r.GetString(3))));
                    }
                });
            // Members are grouped by shelf id, and a shelf without members gets an empty sequence
            // from the lookup. Exported shelves carry no id or position; their order comes from
            // ORDER BY position, id, and members are re-sorted by position.
            var members = LoadShelfMembers().ToLookup(m => m.ShelfId);
            var shelves = new List<ExportedShelf>();
            // Facets go through RawFacets, which keeps unrecognised names and returns an empty
            // list for malformed JSON, so a bad facet column never stops an export.
            ReadRows("SELECT id, name, kind, query, facets_json, launch_json, created_utc FROM shelves ORDER BY position, id",
                r => shelves.Add(new ExportedShelf
                {
                    Name = r.GetString(1),
                    Kind = (LibraryShelfKind)r.GetInt32(2),
                    Query = r.GetString(3),
                    Facets = RawFacets(r.GetString(4)),
                    Launch = r.IsDBNull(5) ? null : JsonSerializer.Deserialize<LibraryShelfLaunch>(r.GetString(5)),
                    CreatedUtc = ParseIso(r.GetString(6)),
                    Members = members[r.GetInt64(0)]
                        .OrderBy(m => m.Position)
                        .Select(m => new ExportedMember(m.Subject, m.Path, m.AddedUtc))
                        .ToList(),
                }));
            var moved = false;
            // Only the marker's presence is exported, not the time stored with it.
            ReadRows("SELECT 1 FROM meta WHERE key = 'arcade_libraries_moved_utc'", _ => moved = true);
            return new LibraryExport
            {
                ExportedUtc = utc,
                Roots = LoadRoots().Select(r => r.Path).ToList(),
                Favourites = favourites,
                History = LoadHistory().Values.OrderBy(h => h.Subject, StringComparer.OrdinalIgnoreCase)
                    .Select(h => new ExportedHistory(h.Subject, h.LastOpenedUtc, h.TimesOpened, h.SecondsPlayed)).ToList(),
                Tags = LoadTags().Select(t => new ExportedTag(t.Subject, t.Tag, t.AddedUtc)).ToList(),
                Edits = edits,
                Decisions = decisions,
                Shelves = shelves,
                ArcadeLibrariesMoved = moved,
            };
        }
    }

    /// <summary>Merge an export into this database without clobbering: favourites and tags are added,
    /// history keeps the larger values, edits and decisions keep the newer one, and shelves are added
    /// by name — a clash tries the `(imported)` names, merges members into a same-named list, and
    /// counts an identical expression shelf as already present. Path-keyed rows are then folded onto
    /// fingerprint subjects.</summary>
    public LibraryImportReport Import(LibraryExport data, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (IsReadOnly)
        {
            return new LibraryImportReport();
        }

        LibraryImportReport report;
        lock (_gate)
        {
            // Ledgers and shelves share one transaction, so an exception anywhere leaves the
            // database as it was. Rows failing IsSubject are dropped before binding: "fp:x"
            // passes, while "fp:", "path:" and "FP:x" do not. Each count is rows actually inserted
            // or changed, because Each sums ExecuteNonQuery results and a DO NOTHING conflict
            // returns 0.
            using var transaction = _connection.BeginTransaction();
            var favourites = Each(transaction, "INSERT INTO favourites (subject, added_utc) VALUES ($s, $u) ON CONFLICT(subject) DO NOTHING",
                (data.Favourites ?? []).Where(f => IsSubject(f?.Subject)),
                (c, f) => Bind(c, ("$s", f.Subject), ("$u", Iso(f.AddedUtc))));
            // Each column takes the larger value, and the WHERE skips the update, and the count,
            // when nothing would grow. Example: stored (last 10:00, 3 opens, 100 s) and imported
            // (09:00, 5, 50) become (10:00, 5, 100) and count 1. Importing (09:00, 2, 50) changes
            // nothing and counts 0. Negative counts are clamped to 0 first.
            var history = Each(transaction, "INSERT INTO history (subject, last_opened_utc, times_opened, seconds_played) VALUES ($s, $l, $t, $p) "
                + "ON CONFLICT(subject) DO UPDATE SET last_opened_utc = MAX(last_opened_utc, excluded.last_opened_utc), "
                + "times_opened = MAX(times_opened, excluded.times_opened), seconds_played = MAX(seconds_played, excluded.seconds_played) "
                + "WHERE excluded.last_opened_utc > last_opened_utc OR excluded.times_opened > times_opened "
                + "OR excluded.seconds_played > seconds_played",
                (data.History ?? []).Where(h => IsSubject(h?.Subject)),
                (c, h) => Bind(c, ("$s", h.Subject), ("$l", Iso(h.LastOpenedUtc)), ("$t", Math.Max(0, h.TimesOpened)), ("$p", Math.Max(0L, h.SecondsPlayed))));
            // Tags pass through LibraryTags.TryNormalise and are stored in normalised form; tags
            // it rejects are dropped.
            var tags = Each(transaction, "INSERT INTO tags (subject, tag, added_utc) VALUES ($s, $t, $u) ON CONFLICT(subject, tag) DO NOTHING",
                (data.Tags ?? []).Where(t => IsSubject(t?.Subject))
                    .Select(t => (Tag: t, Ok: LibraryTags.TryNormalise(t.Tag, out var n), Norm: n)).Where(t => t.Ok),
                (c, t) => Bind(c, ("$s", t.Tag.Subject), ("$t", t.Norm), ("$u", Iso(t.Tag.AddedUtc))));
            // Blank fields or values are dropped and both are trimmed. The field name is not
            // checked against the enum here, so LoadEdits filters unknown ones. On conflict the
            // later edited_utc wins, and equal stamps keep the stored value.
            var edits = Each(transaction, "INSERT INTO user_edits (subject, field, value, edited_utc) VALUES ($s, $f, $v, $u) "
                + "ON CONFLICT(subject, field) DO UPDATE SET value = excluded.value, edited_utc = excluded.edited_utc "
                + "WHERE excluded.edited_utc > edited_utc",
                (data.Edits ?? []).Where(e => IsSubject(e?.Subject) && !string.IsNullOrWhiteSpace(e!.Field) && !string.IsNullOrWhiteSpace(e.Value)),
                (c, e) => Bind(c, ("$s", e.Subject), ("$f", e.Field.Trim()), ("$v", e.Value.Trim()), ("$u", Iso(e.EditedUtc))));
            // States are parsed by name ignoring case and must be defined. On conflict the later
            // decided_utc wins.
            var decisions = Each(transaction, "INSERT INTO match_decisions (subject, set_name, state, decided_utc) VALUES ($s, $n, $t, $u) "
                + "ON CONFLICT(subject, set_name) DO UPDATE SET state = excluded.state, decided_utc = excluded.decided_utc "
                + "WHERE excluded.decided_utc > decided_utc",
                (data.Decisions ?? []).Where(d => IsSubject(d?.Subject) && !string.IsNullOrWhiteSpace(d!.SetName))
                    .Select(d => (d, Ok: Enum.TryParse<MatchDecisionState>(d.State, true, out var s) && Enum.IsDefined(s), s: s)).Where(d => d.Ok),
                (c, d) => Bind(c, ("$s", d.d.Subject), ("$n", d.d.SetName), ("$t", (int)d.s), ("$u", Iso(d.d.DecidedUtc))));
            var shelves = ImportShelves(data.Shelves ?? [], utc, transaction);
            if (data.ArcadeLibrariesMoved)
            {
                // The marker is inserted only when absent, so an earlier stamp is kept. A false
                // flag in the export never removes it.
                Each<DateTime>(transaction, "INSERT INTO meta (key, value) VALUES ($k, $v) ON CONFLICT(key) DO NOTHING", [utc],
                    (c, u) => Bind(c, ("$k", ArcadeMovedKey), ("$v", Iso(u))));
            }

            transaction.Commit();
            report = new LibraryImportReport
            {
                Favourites = favourites, History = history, Tags = tags, Edits = edits, Decisions = decisions,
                ShelvesCreated = shelves.Created, ShelvesRenamed = shelves.Renamed,
                ShelvesMerged = shelves.Merged, ShelvesSkipped = shelves.Skipped, Members = shelves.Members,
            };
        }

        // Path-keyed rows the import brought in land under the fingerprint subject their layouts
        // already have.
        FoldSubjects();
        // The report covers the import transaction only. FoldSubjects runs after the lock is
        // released, as its own transaction, and its count is not included.
        return report;
    }

    /// <summary>
    /// Returns per-shelf outcome counts, with all writes in the caller's transaction.
    /// </summary>
    private ShelfCounts ImportShelves(IReadOnlyList<ExportedShelf> imported, DateTime utc, SqliteTransaction transaction)
    {
        // A snapshot of the stored shelves with canonical facets. It grows as shelves are created
        // below, so two imported shelves with one name cannot both claim it.
        var stored = new List<StoredShelf>();
        using (var read = _connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = "SELECT id, name, kind, query, facets_json, launch_json FROM shelves";
            using var reader = read.ExecuteReader();
            while (reader.Read())
            {
                stored.Add(new StoredShelf(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    (LibraryShelfKind)reader.GetInt32(2),
                    reader.GetString(3),
                    CanonicalFacets(RawFacets(reader.GetString(4))),
                    !reader.IsDBNull(5)));
            }
        }

        var counts = new ShelfCounts();
        foreach (var shelf in imported)
        {
            var name = shelf?.Name?.Trim() ?? string.Empty;
            // Validate against an empty taken list applies only the name rules; clashes are
            // handled below. A null shelf, an undefined kind or an invalid name counts as skipped.
            if (shelf is null || !Enum.IsDefined(shelf.Kind) || LibraryShelfNames.Validate(name, []) is not null)
            {
                counts.Skipped++;
                continue;
            }

            // Canonical form on both sides lets an expression shelf match regardless of key order,
            // value order or empty stages.
            var facets = CanonicalFacets(shelf.Facets ?? []);
            var query = shelf.Query?.Trim() ?? string.Empty;
            var handled = false;

            // A free name creates the shelf. A taken name of the same kind merges members into a list,
            // or counts an expression shelf with the identical definition as already present; anything
            // else tries the next `(imported)` name.
            foreach (var candidate in ImportedNames(name))
            {
                // The lookup ignores case, matching the NOCASE name column, so an insert reached
                // from here cannot hit the UNIQUE index.
                var existing = stored.FirstOrDefault(s => string.Equals(s.Name, candidate, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                {
                    var shelfId = InsertImportedShelf(shelf, candidate, query, facets, utc, transaction);
                    stored.Add(new StoredShelf(shelfId, candidate, shelf.Kind, query, facets,
                        shelf.Launch is not null));
                    // Members without a path are dropped, and the rest append after the shelf's
                    // highest position.
                    counts.Members += AddImportedMembers(shelfId, shelf.Members ?? [], utc, transaction);
                    // Created when the shelf keeps its own trimmed name, Renamed when it took a
                    // suffixed one.
                    if (string.Equals(candidate, name, StringComparison.Ordinal))
                    {
                        counts.Created++;
                    }
                    else
                    {
                        counts.Renamed++;
                    }

                    handled = true;
                    break;
                }

                // A same-named shelf of another kind falls through to the next candidate name.
                if (existing.Kind == shelf.Kind)
                {
                    if (shelf.Kind == LibraryShelfKind.List)
                    {
                        var added = AddImportedMembers(existing.Id, shelf.Members ?? [], utc, transaction);
                        counts.Members += added;
                        // A list merge counts as Merged only when at least one new member landed.
                        // A list that already held them all is still handled, not skipped.
                        if (added > 0)
                        {
                            counts.Merged++;
                        }

                        // The backup's launch is taken only when the live shelf has none.
                        if (!existing.HasLaunch && shelf.Launch is { } launch)
                        {
                            Each<long>(transaction, "UPDATE shelves SET launch_json = $l WHERE id = $i", [existing.Id],
                                (c, i) => Bind(c, ("$l", JsonSerializer.Serialize(launch)), ("$i", i)));
                        }

                        handled = true;
                        break;
                    }

                    // Compares the query ordinally and the canonical facet text. An identical
                    // expression shelf counts as present, with no count changed. A differing one
                    // tries the next name, so an existing "Club" with another query makes the
                    // import try "Club (imported)".
                    if (string.Equals(existing.Query, query, StringComparison.Ordinal) && existing.Facets == facets)
                    {
                        handled = true;
                        break;
                    }
                }
            }

            // Every candidate name was taken by a shelf that could neither merge nor match, so the
            // shelf is skipped.
            if (!handled)
            {
                counts.Skipped++;
            }
        }

        return counts;
    }

    /// <summary>
    /// Yields the name, then up to ImportedNameTries suffixed forms: "Night", "Night (imported)",
    /// "Night (imported 2)" and so on to "Night (imported 20)". Names are cut so the result fits
    /// ShelfNameMaxLength. " (imported)" is 11 characters and leaves 49, so a 55-character name
    /// keeps its first 49 (trailing spaces trimmed) before the suffix.
    /// </summary>
    private static IEnumerable<string> ImportedNames(string name)
    {
        yield return name;
        for (var n = 1; n <= ImportedNameTries; n++)
        {
            var suffix = n == 1 ? " (imported)" : $" (imported {n})";
            var room = ShelfNameMaxLength - suffix.Length;
            yield return (name.Length > room ? name[..room].TrimEnd() : name) + suffix;
        }
    }

    /// <summary>Insert an imported shelf under the given name. Only the expression kind keeps its query
    /// and facets; a missing creation time takes the import's.</summary>
    private long InsertImportedShelf(ExportedShelf shelf, string name, string query, string facets, DateTime utc, SqliteTransaction transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "INSERT INTO shelves (name, kind, query, facets_json, launch_json, position, created_utc) "
            + "VALUES ($n, $k, $q, $f, $l, (SELECT COALESCE(MAX(position), -1) + 1 FROM shelves), $u) RETURNING id";
        // The expression kind is identified as the enum's default value. There is no constraint
        // catch here, because ImportShelves calls this only with a name its snapshot shows as
        // free.
        var isExpression = shelf.Kind == default(LibraryShelfKind);
        Bind(command,
            ("$n", name),
            ("$k", (int)shelf.Kind),
            ("$q", isExpression ? query : string.Empty),
            ("$f", isExpression ? facets : "[]"),
            ("$l", shelf.Launch is null ? DBNull.Value : JsonSerializer.Serialize(shelf.Launch)),
            ("$u", Iso(shelf.CreatedUtc == default ? utc : shelf.CreatedUtc)));
        return (long)command.ExecuteScalar()!;
    }

    /// <summary>Append imported members with a path to a shelf; a member without a usable subject is
    /// keyed by its path. Returns the rows added.</summary>
    private int AddImportedMembers(long shelfId, IReadOnlyList<ExportedMember> members, DateTime utc, SqliteTransaction transaction) =>
        Each(transaction,
            "INSERT OR IGNORE INTO shelf_members (shelf_id, subject, path, position, added_utc) VALUES ($i, $s, $p, "
            + "(SELECT COALESCE(MAX(position), -1) + 1 FROM shelf_members WHERE shelf_id = $i), $u)",
            members.Where(m => !string.IsNullOrWhiteSpace(m?.Path)),
            (c, m) => Bind(c,
                ("$i", shelfId),
                ("$s", IsSubject(m.Subject) ? m.Subject : LibrarySubject.ForPath(m.Path)),
                ("$p", m.Path),
                ("$u", Iso(m.AddedUtc == default ? utc : m.AddedUtc))));

    /// <summary>One insert/update statement per row over one transaction; the shared shape of every
    /// library-owner ledger import, so each import method states only its own columns.</summary>
    private int Each<T>(SqliteTransaction transaction, string sql, IEnumerable<T> rows, Action<SqliteCommand, T> bind)
    {
        // Parameters are cleared for each row because bind adds them afresh with AddWithValue. An
        // empty sequence executes nothing and returns 0.
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        var rowsAffected = 0;
        foreach (var row in rows)
        {
            command.Parameters.Clear();
            bind(command, row);
            rowsAffected += command.ExecuteNonQuery();
        }

        return rowsAffected;
    }

    /// <summary>Bind named parameters: each (name, value) pair becomes one parameter.</summary>
    private static void Bind(SqliteCommand command, params (string Name, object? Value)[] values)
    {
        // AddWithValue infers each parameter's type from its value; callers pass DBNull.Value
        // themselves where they want NULL.
        foreach (var (name, value) in values)
        {
            command.Parameters.AddWithValue(name, value);
        }
    }

    /// <summary>
    /// Runs without a transaction and is called only by Export, which already holds _gate.
    /// </summary>
    private void ReadRows(string sql, Action<SqliteDataReader> row)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            row(reader);
        }
    }

    /// <summary>A ledger subject in either of its two identity spellings — the one test the importer
    /// uses to skip rows this build could neither match nor rebase later.</summary>
    private static bool IsSubject(string? subject) =>
        subject is not null && (subject.StartsWith("fp:", StringComparison.Ordinal) && subject.Length > "fp:".Length
            || subject.StartsWith("path:", StringComparison.Ordinal) && subject.Length > "path:".Length);

    /// <summary>
    /// A tolerant reader for export and import: malformed JSON yields an empty list, and facet
    /// names stay raw strings with no enum check.
    /// </summary>
    private static List<Dictionary<string, string[]>> RawFacets(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<List<Dictionary<string, string[]>>>(json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>Facets without the noise that cannot affect a result — empty stages and empty value
    /// lists — with keys and values sorted, so two shelves expressing the same conditions compare
    /// equal.</summary>
    private static string CanonicalFacets(IReadOnlyList<Dictionary<string, string[]>> facets) => JsonSerializer.Serialize(facets
        .Where(stage => stage is not null && stage.Count > 0)
        .Select(stage => new SortedDictionary<string, string[]>(
            stage.Where(kv => kv.Value is { Length: > 0 }).ToDictionary(kv => kv.Key, kv => kv.Value.Order(StringComparer.OrdinalIgnoreCase).ToArray()),
            StringComparer.Ordinal))
        .Where(stage => stage.Count > 0)
        .ToList());

    /// <summary>
    /// ImportShelves' view of one stored shelf. Facets are kept as canonical JSON, and only whether
    /// a launch exists is kept, which decides whether a list merge may fill one in.
    /// </summary>
    private sealed record StoredShelf(long Id, string Name, LibraryShelfKind Kind, string Query, string Facets, bool HasLaunch);

    /// <summary>
    /// Mutable tallies threaded through ImportShelves and copied into LibraryImportReport by
    /// Import.
    /// </summary>
    private sealed class ShelfCounts
    {
        public int Created { get; set; }
        public int Renamed { get; set; }
        public int Merged { get; set; }
        public int Skipped { get; set; }
        public int Members { get; set; }
    }
}

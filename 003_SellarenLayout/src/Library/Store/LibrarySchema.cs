/*
 * Holds the SQLite DDL for the library database as constant strings. CreateSql builds a fresh
 * database straight at Version, and each MigrateFromN string takes an older database up to that
 * same shape. Four private fragments (the version 2 tables, the version 3 table, the history
 * seconds column and the version 5 tables) are concatenated into both the create path and the
 * migration paths. This means a table's definition lives in one place, and a clean create and an
 * upgrade end with the same columns. Every migration string ends with Version5TablesSql, as does
 * CreateSql.
 */
namespace Sellaren.Layout.Library.Store;

/// <summary>
/// The library database's DDL, split out of the store so the file still
/// reads as "the store" rather than a wall of SQL. Bumping the schema
/// version? Add a migration beside <c>MigrateFrom4Sql</c> and extend <c>CreateSql</c>.
/// </summary>
internal static class LibrarySchema
{
    // 1 -> 2: adds the board-identity columns (game ROMs, identity state,
    // missing/cloud ROMs, fingerprint), the machine/dat tables, the
    // matches/edits tables and the history/fav re-key.
    // 2 -> 3: the play-readiness cache (play_checks).
    // 3 -> 4: play_checks learns where a linked file came from. The column
    // is nullable, so an old cache is a complete cache for everything
    // except that one fact, and it re-derives.
    // 4 -> 5: the seconds-played column (history), the shelves and
    // shelf_members tables, tags and the meta table.
    public const int Version = 5;

    /// <summary>
    /// Every statement here uses IF NOT EXISTS, so running it on an existing database leaves
    /// present tables alone. It also carries no ALTER statements. The history table already
    /// declares seconds_played inline, which is why HistorySecondsSql is not appended: adding an
    /// existing column a second time raises an error in SQLite. In layouts, root_id becomes NULL
    /// when its root row is deleted, while root_path keeps the folder text, so a layout outlives
    /// its root. Both path columns compare case-insensitively, so two spellings of one path collide
    /// on UNIQUE.
    /// </summary>
    public const string CreateSql =
        "CREATE TABLE IF NOT EXISTS roots (\r\n" +
        "    id INTEGER PRIMARY KEY,\r\n" +
        "    path TEXT NOT NULL UNIQUE COLLATE NOCASE,\r\n" +
        "    recursive INTEGER NOT NULL,\r\n" +
        "    added_utc TEXT NOT NULL,\r\n" +
        "    last_scan_utc TEXT\r\n" +
        ");\r\n" +
        "CREATE TABLE IF NOT EXISTS layouts (\r\n" +
        "    id INTEGER PRIMARY KEY,\r\n" +
        "    root_id INTEGER REFERENCES roots(id) ON DELETE SET NULL,\r\n" +
        "    root_path TEXT NOT NULL COLLATE NOCASE,\r\n" +
        "    path TEXT NOT NULL UNIQUE COLLATE NOCASE,\r\n" +
        "    kind INTEGER NOT NULL,\r\n" +
        "    ext TEXT NOT NULL,\r\n" +
        "    size INTEGER NOT NULL,\r\n" +
        "    mtime_utc TEXT NOT NULL,\r\n" +
        "    first_seen_utc TEXT NOT NULL,\r\n" +
        "    missing_since_utc TEXT,\r\n" +
        "    is_archive INTEGER NOT NULL,\r\n" +
        "    in_cloud INTEGER NOT NULL,\r\n" +
        "    cloud_bytes INTEGER NOT NULL,\r\n" +
        "    board_key TEXT,\r\n" +
        "    system TEXT,\r\n" +
        "    title TEXT NOT NULL,\r\n" +
        "    title_source INTEGER NOT NULL,\r\n" +
        "    maker TEXT,\r\n" +
        "    maker_source INTEGER NOT NULL,\r\n" +
        "    jackpot_pence INTEGER,\r\n" +
        "    jackpot_label TEXT,\r\n" +
        "    stake_pence INTEGER,\r\n" +
        "    is_dx INTEGER NOT NULL,\r\n" +
        "    is_classic INTEGER NOT NULL,\r\n" +
        "    is_club INTEGER NOT NULL,\r\n" +
        "    credit TEXT,\r\n" +
        "    gam_dx INTEGER,\r\n" +
        "    mfme_played INTEGER,\r\n" +
        "    mfme_total_in INTEGER,\r\n" +
        "    mfme_total_out INTEGER,\r\n" +
        "    mfme_saved_utc TEXT,\r\n" +
        "    layout_file TEXT,\r\n" +
        "    rom_files_json TEXT NOT NULL,\r\n" +
        "    header_read INTEGER NOT NULL,\r\n" +
        "    machine_id INTEGER NULL,\r\n" +
        "    game_roms_json TEXT,\r\n" +
        "    identity_state INTEGER NOT NULL DEFAULT 0,\r\n" +
        "    missing_roms_json TEXT,\r\n" +
        "    cloud_rom_bytes INTEGER NOT NULL DEFAULT 0,\r\n" +
        "    fingerprint TEXT\r\n" +
        ");\r\n" +
        "CREATE INDEX IF NOT EXISTS layouts_root ON layouts(root_path);\r\n" +
        "CREATE TABLE IF NOT EXISTS favourites (\r\n" +
        "    subject TEXT PRIMARY KEY COLLATE NOCASE,\r\n" +
        "    added_utc TEXT NOT NULL\r\n" +
        ");\r\n" +
        "CREATE TABLE IF NOT EXISTS history (\r\n" +
        "    subject TEXT PRIMARY KEY COLLATE NOCASE,\r\n" +
        "    last_opened_utc TEXT NOT NULL,\r\n" +
        "    times_opened INTEGER NOT NULL,\r\n" +
        "    seconds_played INTEGER NOT NULL DEFAULT 0\r\n" +
        ");\r\n" +
        "CREATE TABLE IF NOT EXISTS scans (\r\n" +
        "    id INTEGER PRIMARY KEY,\r\n" +
        "    started_utc TEXT NOT NULL,\r\n" +
        "    finished_utc TEXT NOT NULL,\r\n" +
        "    opened_online_only INTEGER NOT NULL,\r\n" +
        "    layouts_seen INTEGER NOT NULL\r\n" +
        ");" +
        Version2TablesSql +
        Version3TablesSql +
        Version5TablesSql;

    /// <summary>
    /// Indexes go on the columns added in the same steps — a clean
    /// create reaches the same shape, just not through this path.
    /// </summary>
    public const string MigrateFrom1Sql =
        "ALTER TABLE layouts ADD COLUMN game_roms_json TEXT;\r\n" +
        "ALTER TABLE layouts ADD COLUMN identity_state INTEGER NOT NULL DEFAULT 0;\r\n" +
        "ALTER TABLE layouts ADD COLUMN missing_roms_json TEXT;\r\n" +
        "ALTER TABLE layouts ADD COLUMN cloud_rom_bytes INTEGER NOT NULL DEFAULT 0;\r\n" +
        "ALTER TABLE layouts ADD COLUMN fingerprint TEXT;\r\n" +
        // the fav/hist carry-over: layout-only rows gain the path: type prefix.
        "CREATE TABLE favourites_v2 (\r\n" +
        "    subject TEXT PRIMARY KEY COLLATE NOCASE,\r\n" +
        "    added_utc TEXT NOT NULL\r\n" +
        ");\r\n" +
        "INSERT OR IGNORE INTO favourites_v2 (subject, added_utc) " +
        "SELECT 'path:' || layout_path, added_utc FROM favourites;\r\n" +
        "DROP TABLE favourites;\r\n" +
        "ALTER TABLE favourites_v2 RENAME TO favourites;\r\n" +
        "CREATE TABLE history_v2 (\r\n" +
        "    subject TEXT PRIMARY KEY COLLATE NOCASE,\r\n" +
        "    last_opened_utc TEXT NOT NULL,\r\n" +
        "    times_opened INTEGER NOT NULL\r\n" +
        ");\r\n" +
        "INSERT OR IGNORE INTO history_v2 (subject, last_opened_utc, times_opened) " +
        "SELECT 'path:' || layout_path, last_opened_utc, times_opened FROM history;\r\n" +
        "DROP TABLE history;\r\n" +
        "ALTER TABLE history_v2 RENAME TO history;" +
        // new tables — the same text CreateSql carries, so both
        // paths end up with one shape.
        Version2TablesSql +
        Version3TablesSql +
        HistorySecondsSql +
        Version5TablesSql;

    /// <summary>
    /// A version 2 database has no play_checks table, so Version3TablesSql creates it complete,
    /// linked column included. That is why this string needs no ALTER for linked, unlike
    /// MigrateFrom3Sql. For example, at version 2 the CREATE runs and yields the seven-column
    /// table; at version 3 the same CREATE would be skipped by IF NOT EXISTS.
    /// </summary>
    public const string MigrateFrom2Sql =
        Version3TablesSql +
        HistorySecondsSql +
        Version5TablesSql;

    /// <summary>
    /// At version 3, play_checks already exists without linked, and CREATE IF NOT EXISTS would not
    /// touch it, so the column is added explicitly. It is nullable, so existing rows read NULL for
    /// it. The history column and the version 5 tables follow, as for every older version.
    /// </summary>
    public const string MigrateFrom3Sql =
        "ALTER TABLE play_checks ADD COLUMN linked TEXT;" +
        HistorySecondsSql +
        Version5TablesSql;

    /// <summary>
    /// A version 4 database lacks only history.seconds_played and the version 5 tables, so this is
    /// the shortest path to Version. It runs the ALTER first, then the CREATE IF NOT EXISTS
    /// statements.
    /// </summary>
    public const string MigrateFrom4Sql =
        HistorySecondsSql +
        Version5TablesSql;

    /// <summary>
    /// SQLite only accepts ADD COLUMN with NOT NULL when a default is given, and existing history
    /// rows take that 0. SQLite has no IF NOT EXISTS form for ADD COLUMN, so this fragment fails if
    /// the column is already there. It therefore appears in migrations only and never in CreateSql.
    /// The leading newline just separates it from the statement before, which always ends with a
    /// semicolon.
    /// </summary>
    private const string HistorySecondsSql =
        "\nALTER TABLE history ADD COLUMN seconds_played INTEGER NOT NULL DEFAULT 0;";

    /// <summary>
    /// Deleting a shelf removes its shelf_members rows through ON DELETE CASCADE, which SQLite
    /// applies only on connections with foreign key enforcement enabled. The key (shelf_id, path)
    /// allows a path once per shelf but in any number of shelves. The subject index serves lookups
    /// across shelves. Shelf names and tags compare case-insensitively, so "Dx" and "dx" count as
    /// one tag on a subject. Query and facets default to an empty string and an empty JSON array.
    /// </summary>
    private const string Version5TablesSql =
        "\r\n" +
        "CREATE TABLE IF NOT EXISTS shelves (\r\n" +
        "    id INTEGER PRIMARY KEY,\r\n" +
        "    name TEXT NOT NULL UNIQUE COLLATE NOCASE,\r\n" +
        "    kind INTEGER NOT NULL,\r\n" +
        "    query TEXT NOT NULL DEFAULT '',\r\n" +
        "    facets_json TEXT NOT NULL DEFAULT '[]',\r\n" +
        "    launch_json TEXT,\r\n" +
        "    position INTEGER NOT NULL,\r\n" +
        "    created_utc TEXT NOT NULL\r\n" +
        ");\r\n" +
        "CREATE TABLE IF NOT EXISTS shelf_members (\r\n" +
        "    shelf_id INTEGER NOT NULL REFERENCES shelves(id) ON DELETE CASCADE,\r\n" +
        "    subject TEXT NOT NULL COLLATE NOCASE,\r\n" +
        "    path TEXT NOT NULL COLLATE NOCASE,\r\n" +
        "    position INTEGER NOT NULL,\r\n" +
        "    added_utc TEXT NOT NULL,\r\n" +
        "    PRIMARY KEY (shelf_id, path)\r\n" +
        ");\r\n" +
        "CREATE INDEX IF NOT EXISTS shelf_members_subject ON shelf_members(subject);\r\n" +
        "CREATE TABLE IF NOT EXISTS tags (\r\n" +
        "    subject TEXT NOT NULL COLLATE NOCASE,\r\n" +
        "    tag TEXT NOT NULL COLLATE NOCASE,\r\n" +
        "    added_utc TEXT NOT NULL,\r\n" +
        "    PRIMARY KEY (subject, tag)\r\n" +
        ");\r\n" +
        "CREATE TABLE IF NOT EXISTS meta (\r\n" +
        "    key TEXT PRIMARY KEY,\r\n" +
        "    value TEXT NOT NULL\r\n" +
        ");";

    /// <summary>
    /// One cached readiness row per layout path, case-insensitive. file_mtime_utc records the file
    /// time the check was made against. linked is nullable, so rows written before version 4 stay
    /// valid with that one field unset.
    /// </summary>
    private const string Version3TablesSql =
        "\r\n" +
        "CREATE TABLE IF NOT EXISTS play_checks (\r\n" +
        "    path TEXT PRIMARY KEY COLLATE NOCASE,\r\n" +
        "    stage TEXT NOT NULL,\r\n" +
        "    detail TEXT,\r\n" +
        "    board_key TEXT,\r\n" +
        "    file_mtime_utc TEXT NOT NULL,\r\n" +
        "    checked_utc TEXT NOT NULL,\r\n" +
        "    linked TEXT\r\n" +
        ");";

    /// <summary>
    /// The layouts_fingerprint index comes first, but the column it needs is already present on
    /// both paths. In CreateSql the layouts table declares fingerprint, and in MigrateFrom1Sql the
    /// ALTER adding it runs before this fragment. CHECK (id = 1) limits dat_catalogue to a single
    /// row. dat_roms rows are deleted with their dat_sets row and are indexed by crc32. The keys on
    /// match_decisions and user_edits allow one state per subject and set, and one value per
    /// subject and field.
    /// </summary>
    private const string Version2TablesSql =
        "\r\n" +
        "CREATE INDEX IF NOT EXISTS layouts_fingerprint ON layouts(fingerprint);\r\n" +
        "CREATE TABLE IF NOT EXISTS roms (\r\n" +
        "    path TEXT PRIMARY KEY COLLATE NOCASE,\r\n" +
        "    size INTEGER NOT NULL,\r\n" +
        "    mtime_utc TEXT NOT NULL,\r\n" +
        "    crc32 INTEGER NOT NULL,\r\n" +
        "    sha256 TEXT NOT NULL,\r\n" +
        "    hashed_utc TEXT NOT NULL\r\n" +
        ");\r\n" +
        "CREATE TABLE IF NOT EXISTS machines (\r\n" +
        "    fingerprint TEXT PRIMARY KEY,\r\n" +
        "    game_rom_count INTEGER NOT NULL,\r\n" +
        "    first_seen_utc TEXT NOT NULL\r\n" +
        ");\r\n" +
        "CREATE TABLE IF NOT EXISTS layout_machines (\r\n" +
        "    layout_path TEXT NOT NULL COLLATE NOCASE,\r\n" +
        "    variant_id TEXT NOT NULL,\r\n" +
        "    fingerprint TEXT NOT NULL,\r\n" +
        "    PRIMARY KEY (layout_path, variant_id)\r\n" +
        ");\r\n" +
        "CREATE TABLE IF NOT EXISTS dat_catalogue (\r\n" +
        "    id INTEGER PRIMARY KEY CHECK (id = 1),\r\n" +
        "    path TEXT NOT NULL,\r\n" +
        "    size INTEGER NOT NULL,\r\n" +
        "    mtime_utc TEXT NOT NULL,\r\n" +
        "    description TEXT,\r\n" +
        "    version TEXT,\r\n" +
        "    author TEXT,\r\n" +
        "    dated TEXT,\r\n" +
        "    set_count INTEGER NOT NULL,\r\n" +
        "    rom_count INTEGER NOT NULL,\r\n" +
        "    imported_utc TEXT NOT NULL\r\n" +
        ");\r\n" +
        "CREATE TABLE IF NOT EXISTS dat_sets (\r\n" +
        "    id INTEGER PRIMARY KEY,\r\n" +
        "    name TEXT NOT NULL UNIQUE,\r\n" +
        "    title TEXT NOT NULL,\r\n" +
        "    maker TEXT,\r\n" +
        "    tags TEXT NOT NULL,\r\n" +
        "    is_club INTEGER NOT NULL\r\n" +
        ");\r\n" +
        "CREATE TABLE IF NOT EXISTS dat_roms (\r\n" +
        "    set_id INTEGER NOT NULL REFERENCES dat_sets(id) ON DELETE CASCADE,\r\n" +
        "    name TEXT NOT NULL,\r\n" +
        "    size INTEGER NOT NULL,\r\n" +
        "    crc32 INTEGER NOT NULL\r\n" +
        ");\r\n" +
        "CREATE INDEX IF NOT EXISTS dat_roms_crc ON dat_roms(crc32);\r\n" +
        "CREATE TABLE IF NOT EXISTS matches (\r\n" +
        "    subject TEXT PRIMARY KEY COLLATE NOCASE,\r\n" +
        "    verdict INTEGER NOT NULL,\r\n" +
        "    set_name TEXT,\r\n" +
        "    candidates_json TEXT NOT NULL,\r\n" +
        "    scored_utc TEXT NOT NULL\r\n" +
        ");\r\n" +
        "CREATE TABLE IF NOT EXISTS match_decisions (\r\n" +
        "    subject TEXT NOT NULL COLLATE NOCASE,\r\n" +
        "    set_name TEXT NOT NULL,\r\n" +
        "    state INTEGER NOT NULL,\r\n" +
        "    decided_utc TEXT NOT NULL,\r\n" +
        "    PRIMARY KEY (subject, set_name)\r\n" +
        ");\r\n" +
        "CREATE TABLE IF NOT EXISTS user_edits (\r\n" +
        "    subject TEXT NOT NULL COLLATE NOCASE,\r\n" +
        "    field TEXT NOT NULL,\r\n" +
        "    value TEXT NOT NULL,\r\n" +
        "    edited_utc TEXT NOT NULL,\r\n" +
        "    PRIMARY KEY (subject, field)\r\n" +
        ");";
}

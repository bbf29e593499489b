using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;

namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

// Per-layout activity log.
//
// One SQLite file per log. Per-game rows hold the emulated-time ms (the
// emulated clock, not wall-clock), stake/win/cash-in, the credit and bank
// balance after the game, coin counter deltas (accepted/refused/dispensed)
// and the reel positions as text. Session totals are written to the session
// row when the log is disposed.
//
// Rows are queued by LogGame (non-blocking, bounded at MaxQueuedGames) and
// drained by a background thread that batches inserts. A failure to open or
// write log storage silently disables logging - it NEVER faults the cabinet.
public sealed class ActivityLog : IDisposable
{
    // v1: the original schema. v2 adds sessions.is_scratch so scratch-play
    // layouts can be filtered out of real-session data; the column default 0
    // backfills existing rows as real play.
    private const int SchemaVersion = 2;

    // Bound on the per-game queue: drop-with-counter beyond this.
    public const int MaxQueuedGames = 1000;

    /// <summary>
    /// Coin counts are per-game deltas, and the writer sums them into the session totals. Credit
    /// and bank are balances after the game and are not summed. A null TargetPercent means none was
    /// reported for that game.
    /// </summary>
    public readonly record struct GameRow(
        int GameNo, long EmulatedMs, int StakePence, int WinPence,
        int CashInPence, int CreditPence, int BankPence,
        long CoinsAccepted, long CoinsRefused, long CoinsDispensed,
        string? ReelPositions, int? TargetPercent);

    private const string SchemaSqlV1 =
        """
        CREATE TABLE IF NOT EXISTS sessions (
            id              INTEGER PRIMARY KEY,
            started_utc     TEXT    NOT NULL,
            ended_utc       TEXT,
            layout_id       TEXT,
            layout_name     TEXT    NOT NULL,
            rom_sha256      TEXT    NOT NULL,
            target_percent  INTEGER,
            games           INTEGER,
            staked_pence    INTEGER,
            won_pence       INTEGER,
            cash_in_pence   INTEGER,
            coins_accepted  INTEGER,
            coins_refused   INTEGER,
            coins_dispensed INTEGER
        );
        CREATE TABLE IF NOT EXISTS games (
            id              INTEGER PRIMARY KEY,
            session_id      INTEGER NOT NULL REFERENCES sessions(id),
            game_no         INTEGER NOT NULL,
            ts_utc          TEXT    NOT NULL,
            emulated_ms     INTEGER NOT NULL,
            stake_pence     INTEGER NOT NULL,
            win_pence       INTEGER NOT NULL,
            cash_in_pence   INTEGER NOT NULL,
            credit_pence    INTEGER NOT NULL,
            bank_pence      INTEGER NOT NULL,
            coins_accepted  INTEGER NOT NULL,
            coins_refused   INTEGER NOT NULL,
            coins_dispensed INTEGER NOT NULL,
            reel_positions  TEXT
        );
        CREATE INDEX IF NOT EXISTS ix_games_session ON games(session_id, game_no);
        """;

    private const string SchemaSqlV2 =
        "ALTER TABLE sessions ADD COLUMN is_scratch INTEGER NOT NULL DEFAULT 0;";

    private readonly Thread _writer;
    private readonly BlockingCollection<GameRow> _queue = new(new ConcurrentQueue<GameRow>(), MaxQueuedGames);
    private readonly string _dbPath;
    private readonly string? _layoutId;
    private readonly string _layoutName;
    private readonly string _romSha256;
    private readonly bool _isScratch;
    private SqliteConnection? _conn;
    private long _sessionId;
    private bool _ok;
    private long _droppedGames;

    // Session totals - accumulated on the DB thread from queued rows,
    // written back to the session row on dispose.
    private long _games, _stakedPence, _wonPence, _cashInPence;
    private long _coinsAccepted, _coinsRefused, _coinsDispensed;
    private bool _targetPercentRecorded;

    public ActivityLog(string dbPath, string? layoutId, string layoutName, string romSha256,
        bool isScratch)
    {
        // layoutName and romSha256 fill NOT NULL columns. layoutId may be null and is stored as
        // NULL.
        ArgumentException.ThrowIfNullOrWhiteSpace(dbPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(layoutName);
        ArgumentException.ThrowIfNullOrWhiteSpace(romSha256);
        _dbPath = dbPath;
        _layoutId = layoutId;
        _layoutName = layoutName;
        _romSha256 = romSha256;
        _isScratch = isScratch;

        // As a background thread, it does not keep the process alive if Dispose is never called.
        _writer = new Thread(WriterLoop) { IsBackground = true, Name = "pfme-activity-log" };
        _writer.Start();
    }

    // Rows dropped because the queue was full (writes are failing or backed
    // up). LogGame never faults - this counter is the only evidence.
    public long DroppedGameCount => Interlocked.Read(ref _droppedGames);

    // Never blocks the caller; never throws. Drops the row if logging is
    // disabled or the queue is full.
    public void LogGame(in GameRow row)
    {
        try
        {
            // TryAdd with no timeout returns at once. At MaxQueuedGames pending rows, or after
            // CompleteAdding, it returns false rather than blocking the game loop.
            if (!_queue.TryAdd(row))
            {
                // Full (writer can't keep up) OR completed (disposing) - either
                // way the row is not logged: count it.
                Interlocked.Increment(ref _droppedGames);
            }
        }
        catch (InvalidOperationException) { /* disposed between checks: not logged */ }
    }

    public void Dispose()
    {
        // Ends the session: stop taking rows, drain what's queued, stamp
        // ended_utc, then release every handle so the file is deletable.
        try { _queue.CompleteAdding(); }
        catch (InvalidOperationException) { /* already closed */ }
        try
        {
            // Waits at most 3 s for the writer to drain and finalize. A slow disk can leave the
            // session unfinalized rather than stall teardown.
            if (_writer.IsAlive)
                _writer.Join(TimeSpan.FromSeconds(3)); // drain bound - never hangs teardown
        }
        catch (ThreadStateException) { /* never started */ }
        // A writer still running after the join keeps using the queue, so it is left undisposed.
        if (!_writer.IsAlive)
            _queue.Dispose();
    }

    private void WriterLoop()
    {
        try
        {
            _conn = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = _dbPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
            }.ToString());
            _conn.Open();
            // In WAL mode with synchronous=NORMAL, commits don't wait for a full sync. After a
            // power loss the last batches can be lost, but the file stays consistent.
            Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;");
            EnsureSchema();
            _sessionId = InsertSession();
            _ok = true;

            // One transaction per drained batch - batched DB writes, no
            // per-row commit. The queue blocks on an empty batch and exits
            // once CompleteAdding() has been called and the queue is empty.
            while (!_queue.IsCompleted)
            {
                // Blocks until a row arrives. Returns false only once CompleteAdding has been
                // called and the queue is empty, so the loop ends after the last queued row is
                // written.
                if (!_queue.TryTake(out GameRow first, Timeout.Infinite))
                    break;
                using SqliteTransaction tx = _conn.BeginTransaction();
                InsertGame(tx, first);
                // Non-blocking takes pull in everything already queued, so a burst of games shares
                // one transaction and one commit.
                while (_queue.TryTake(out GameRow next))
                    InsertGame(tx, next);
                // Totals were added in InsertGame before this commit. If the commit throws, the
                // catch below skips FinalizeSession, so the session row keeps null totals and no
                // ended_utc.
                tx.Commit();
            }

            FinalizeSession();
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            // Disk full / read-only media / unwritable path: logging is disabled;
            // the cabinet keeps running. (_ok stays false; Dispose/CompleteAdding
            // still no-op-safe.)
        }
        finally
        {
            try { _conn?.Dispose(); } catch (SqliteException) { /* closing an open handle must not fault */ }
            _conn = null;
        }
    }

    private void InsertGame(SqliteTransaction tx, in GameRow r)
    {
        // The totals are touched only on the writer thread, so they need no locking. They are
        // long, so summing int pence cannot overflow in practice: 1,000 games at 200p stake gives
        // staked_pence 200000.
        _games++;
        _stakedPence += r.StakePence;
        _wonPence += r.WinPence;
        _cashInPence += r.CashInPence;
        _coinsAccepted += r.CoinsAccepted;
        _coinsRefused += r.CoinsRefused;
        _coinsDispensed += r.CoinsDispensed;

        using SqliteCommand cmd = _conn!.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            "INSERT INTO games (session_id, game_no, ts_utc, emulated_ms, stake_pence, win_pence, " +
            "cash_in_pence, credit_pence, bank_pence, coins_accepted, coins_refused, coins_dispensed, reel_positions) " +
            "VALUES ($s,$g,$ts,$ms,$stake,$win,$cin,$credit,$bank,$ca,$cr,$cd,$reels);";
        cmd.Parameters.AddWithValue("$s", _sessionId);
        cmd.Parameters.AddWithValue("$g", r.GameNo);
        // This is the wall-clock time of the insert, not of the game. When the queue is backed up
        // it can lag play. EmulatedMs holds game time.
        cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$ms", r.EmulatedMs);
        cmd.Parameters.AddWithValue("$stake", r.StakePence);
        cmd.Parameters.AddWithValue("$win", r.WinPence);
        cmd.Parameters.AddWithValue("$cin", r.CashInPence);
        cmd.Parameters.AddWithValue("$credit", r.CreditPence);
        cmd.Parameters.AddWithValue("$bank", r.BankPence);
        cmd.Parameters.AddWithValue("$ca", r.CoinsAccepted);
        cmd.Parameters.AddWithValue("$cr", r.CoinsRefused);
        cmd.Parameters.AddWithValue("$cd", r.CoinsDispensed);
        // A null ReelPositions is sent as DBNull so reel_positions holds SQL NULL.
        cmd.Parameters.AddWithValue("$reels", r.ReelPositions ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
        // target_percent is written once, from the first row that carries a value. Later rows'
        // values are ignored, even if they differ.
        if (!_targetPercentRecorded && r.TargetPercent.HasValue)
        {
            int target = r.TargetPercent.Value;
            _targetPercentRecorded = true;
            using SqliteCommand upd = _conn.CreateCommand();
            upd.Transaction = tx;
            upd.CommandText = "UPDATE sessions SET target_percent=$p WHERE id=$id;";
            upd.Parameters.AddWithValue("$p", target);
            upd.Parameters.AddWithValue("$id", _sessionId);
            upd.ExecuteNonQuery();
        }
    }

    private long InsertSession()
    {
        using SqliteCommand cmd = _conn!.CreateCommand();
        cmd.CommandText =
            "INSERT INTO sessions (started_utc, layout_id, layout_name, rom_sha256, is_scratch) " +
            "VALUES ($t,$lid,$lname,$rom,$scratch); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$lid", (object?)_layoutId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$lname", _layoutName);
        cmd.Parameters.AddWithValue("$rom", _romSha256);
        cmd.Parameters.AddWithValue("$scratch", _isScratch ? 1 : 0);
        // last_insert_rowid() comes back as an SQLite integer, read here as long. The id becomes
        // every game row's session_id.
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    private void FinalizeSession()
    {
        // _ok is false when opening, schema setup or the session insert failed. In that case there
        // is no session row to update.
        if (!_ok || _conn == null) return;
        using SqliteCommand cmd = _conn.CreateCommand();
        cmd.CommandText =
            "UPDATE sessions SET ended_utc=$e, games=$g, staked_pence=$staked, won_pence=$won, " +
            "cash_in_pence=$cin, coins_accepted=$ca, coins_refused=$cr, coins_dispensed=$cd WHERE id=$id;";
        cmd.Parameters.AddWithValue("$e", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$g", _games);
        cmd.Parameters.AddWithValue("$staked", _stakedPence);
        cmd.Parameters.AddWithValue("$won", _wonPence);
        cmd.Parameters.AddWithValue("$cin", _cashInPence);
        cmd.Parameters.AddWithValue("$ca", _coinsAccepted);
        cmd.Parameters.AddWithValue("$cr", _coinsRefused);
        cmd.Parameters.AddWithValue("$cd", _coinsDispensed);
        cmd.Parameters.AddWithValue("$id", _sessionId);
        cmd.ExecuteNonQuery();
    }

    private void Exec(string sql)
    {
        using SqliteCommand cmd = _conn!.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private object? ExecScalar(string sql)
    {
        using SqliteCommand cmd = _conn!.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    // PRAGMA user_version migrations: 0 (fresh or v1 file) creates the v1
    // tables, then each later step applies in order so existing logs keep
    // their sessions and gain new columns.
    private void EnsureSchema()
    {
        long version = Convert.ToInt64(ExecScalar("PRAGMA user_version;"));
        if (version < 1) Exec(SchemaSqlV1);
        // ALTER TABLE ADD COLUMN fails if the column already exists. Only the user_version stamp
        // keeps this step from running twice on the same file.
        if (version < 2) Exec(SchemaSqlV2);
        // The stamp is set after both steps. A file already at version 2 skips all three
        // statements.
        if (version < SchemaVersion) Exec($"PRAGMA user_version = {SchemaVersion};");
    }
}

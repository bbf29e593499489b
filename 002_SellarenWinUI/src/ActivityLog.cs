/*
 * Records emulator play sessions into a SQLite file without making callers wait on the database.
 * The constructor starts a background thread that opens the database, creates the tables, inserts
 * the session row, and then writes queued game rows in batched transactions. LogGame only adds a
 * row to the queue. Dispose ends the queue and waits briefly. The writer then writes whatever is
 * still queued and updates the session row with totals it has kept in private fields.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Sellaren.WinUI;

/// <summary>
/// Per-gameplay-session telemetry. Opens a SQLite database and inserts a session row,
/// appends one game row for every logged game, and finalises the session summary when
/// the log is disposed. A background writer drains the game queue into SQLite with
/// WAL + synchronous=NORMAL so callers never wait on database writes.
/// </summary>
public sealed class ActivityLog : IDisposable
{
    private readonly Thread _writer;
    private readonly string _dbPath;
    private readonly string _romName;
    private readonly int _dipByte;
    private readonly int _targetPercent;
    private SqliteConnection? _conn;
    private long _sessionId;
    private bool _ok;

    /// <summary>
    /// These running totals are read and written only on the writer thread, in InsertGame and
    /// FinalizeSession, so they need no locking. The min starts at long.MaxValue and the max at
    /// long.MinValue, so the first game row replaces both.
    /// </summary>
    private long _games;
    private long _minHopperLevelPence = long.MaxValue;
    private long _maxHopperLevelPence = long.MinValue;
    private int _lastCashIn10p;
    private int _lastCashOut10p;

    /// <summary>Hopper pence at session start — used if the session has no game rows.</summary>
    public long StartingFloatPence { get; }

    /// <summary>
    /// Each field is stored unchanged in the games column of the same name. The row has no
    /// timestamp; ts_utc is taken on the writer thread when the row is inserted.
    /// </summary>
    public readonly record struct GameRow(
        int GameNo,
        long EmulatedMs,
        int Verdict,
        string? WinSymbols,
        int Bank10p,
        int CashIn10p,
        int CashOut10p,
        int LedgerPaid10p,
        int LedgerSpins,
        long HopperCoinsPaid,
        long HopperLevelPence,
        long CashboxPence);

    /// <summary>
    /// The collection has no capacity limit and takes items in FIFO order, so rows reach SQLite in
    /// the order LogGame received them.
    /// </summary>
    private readonly BlockingCollection<GameRow> _queue = new(new ConcurrentQueue<GameRow>());

    public ActivityLog(string dbPath, string romName, int dipByte, int targetPercent, long startingFloatPence = 0)
    {
        _dbPath = dbPath;
        _romName = romName;
        _dipByte = dipByte;
        _targetPercent = targetPercent;
        StartingFloatPence = startingFloatPence;
        // As a background thread, the writer does not keep the process alive after the foreground
        // threads end.
        _writer = new Thread(WriterLoop) { IsBackground = true, Name = "sellaren-activity-log" };
        _writer.Start();
    }

    public void LogGame(in GameRow row)
    {
        // After Dispose has called CompleteAdding, TryAdd throws, and the catch drops the row
        // silently.
        try { _queue.TryAdd(row); } catch { }
    }

    public void Dispose()
    {
        // Completing the queue lets the writer leave its loop once the queue is empty, and then
        // finalise the session.
        try { _queue.CompleteAdding(); } catch { }
        // The wait is capped at three seconds. If the writer is still draining after that, Dispose
        // returns and the thread carries on without being waited for.
        try { if (_writer.IsAlive) _writer.Join(TimeSpan.FromSeconds(3)); } catch { }
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so reopening an existing file keeps its data and adds a
    /// new session.
    /// </summary>
    private const string SchemaSql = """
        CREATE TABLE IF NOT EXISTS sessions (
            id                     INTEGER PRIMARY KEY,
            started_utc            TEXT    NOT NULL,
            ended_utc              TEXT,
            rom_name               TEXT    NOT NULL,
            dip_byte               INTEGER NOT NULL,
            target_percent         INTEGER NOT NULL,
            starting_float_pence   INTEGER NOT NULL,
            games                  INTEGER,
            final_cash_in_10p      INTEGER,
            final_cash_out_10p     INTEGER,
            min_hopper_level_pence INTEGER,
            max_hopper_level_pence INTEGER
        );
        CREATE TABLE IF NOT EXISTS games (
            id                 INTEGER PRIMARY KEY,
            session_id         INTEGER NOT NULL REFERENCES sessions(id),
            game_no            INTEGER NOT NULL,
            ts_utc             TEXT    NOT NULL,
            emulated_ms        INTEGER NOT NULL,
            verdict            INTEGER NOT NULL,
            win_symbols        TEXT,
            bank_10p           INTEGER,
            cash_in_10p        INTEGER,
            cash_out_10p       INTEGER,
            ledger_paid_10p    INTEGER,
            ledger_spins       INTEGER,
            hopper_coins_paid  INTEGER,
            hopper_level_pence INTEGER,
            cashbox_pence      INTEGER
        );
        CREATE INDEX IF NOT EXISTS ix_games_session ON games(session_id, game_no);
        """;

    private void WriterLoop()
    {
        try
        {
            // The connection is created, used and disposed only on this thread. ReadWriteCreate
            // creates the file if it does not exist.
            _conn = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = _dbPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
            }.ToString());
            _conn.Open();
            Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;");
            Exec(SchemaSql);
            // Best-effort ALTER for older DBs that predate cashbox_pence column.
            try { Exec("ALTER TABLE games ADD COLUMN cashbox_pence INTEGER;"); } catch { /* already exists */ }
            _sessionId = InsertSession();
            _ok = true;

            // TryTake with an infinite timeout returns false only when adding is complete and the
            // queue is empty, which is how Dispose ends this loop.
            while (!_queue.IsCompleted)
            {
                if (!_queue.TryTake(out var row, Timeout.Infinite)) break;
                using var tx = _conn.BeginTransaction();
                InsertGame(tx, row);
                while (_queue.TryTake(out row)) InsertGame(tx, row);
                tx.Commit();
            }
            // This call is reached only if no statement threw. Otherwise the catch skips it, and
            // the session row keeps a null ended_utc and null totals.
            FinalizeSession();
        }
        catch
        {
            // Logging failures must never impact the emulator.
        }
        finally
        {
            try { _conn?.Dispose(); } catch { }
            _conn = null;
        }
    }

    private void InsertGame(SqliteTransaction tx, in GameRow r)
    {
        // The totals are updated before the insert runs. A failing insert still ends the whole
        // writer through the outer catch.
        long hl = r.HopperLevelPence;
        if (hl < _minHopperLevelPence) _minHopperLevelPence = hl;
        if (hl > _maxHopperLevelPence) _maxHopperLevelPence = hl;
        _games++;
        _lastCashIn10p = r.CashIn10p;
        _lastCashOut10p = r.CashOut10p;

        using var cmd = _conn!.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            "INSERT INTO games (session_id, game_no, ts_utc, emulated_ms, verdict, win_symbols, " +
            "bank_10p, cash_in_10p, cash_out_10p, ledger_paid_10p, ledger_spins, " +
            "hopper_coins_paid, hopper_level_pence, cashbox_pence) " +
            "VALUES ($s,$g,$ts,$ms,$v,$sym,$bank,$cin,$cout,$lp,$ls,$hc,$hl,$cb);";
        cmd.Parameters.AddWithValue("$s", _sessionId);
        cmd.Parameters.AddWithValue("$g", r.GameNo);
        // The "O" format gives a round-trippable ISO 8601 UTC string. Sessions use the same
        // format.
        cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$ms", r.EmulatedMs);
        cmd.Parameters.AddWithValue("$v", r.Verdict);
        // A null string is passed as DBNull.Value, so SQLite stores NULL.
        cmd.Parameters.AddWithValue("$sym", (object?)r.WinSymbols ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$bank", r.Bank10p);
        cmd.Parameters.AddWithValue("$cin", r.CashIn10p);
        cmd.Parameters.AddWithValue("$cout", r.CashOut10p);
        cmd.Parameters.AddWithValue("$lp", r.LedgerPaid10p);
        cmd.Parameters.AddWithValue("$ls", r.LedgerSpins);
        cmd.Parameters.AddWithValue("$hc", r.HopperCoinsPaid);
        cmd.Parameters.AddWithValue("$hl", hl);
        cmd.Parameters.AddWithValue("$cb", r.CashboxPence);
        cmd.ExecuteNonQuery();
    }

    private long InsertSession()
    {
        using var cmd = _conn!.CreateCommand();
        // Both statements run in one command. ExecuteScalar returns the first column of the first
        // result row, which comes from the SELECT and is the new session id.
        cmd.CommandText =
            "INSERT INTO sessions (started_utc, rom_name, dip_byte, target_percent, starting_float_pence) " +
            "VALUES ($t,$r,$d,$p,$f); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$r", _romName);
        cmd.Parameters.AddWithValue("$d", _dipByte);
        cmd.Parameters.AddWithValue("$p", _targetPercent);
        cmd.Parameters.AddWithValue("$f", StartingFloatPence);
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    private void FinalizeSession()
    {
        if (!_ok || _conn is null) return;
        using var cmd = _conn.CreateCommand();
        cmd.CommandText =
            "UPDATE sessions SET ended_utc=$e, games=$g, final_cash_in_10p=$cin, " +
            "final_cash_out_10p=$cout, min_hopper_level_pence=$min, max_hopper_level_pence=$max " +
            "WHERE id=$id;";
        cmd.Parameters.AddWithValue("$e", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$g", _games);
        cmd.Parameters.AddWithValue("$cin", _lastCashIn10p);
        cmd.Parameters.AddWithValue("$cout", _lastCashOut10p);
        // With no game rows, min and max would still hold their sentinel values, so the starting
        // float is stored in their place. For example, zero games with a 5000 float stores 5000
        // for both. The final cash fields then remain 0.
        cmd.Parameters.AddWithValue("$min", _games > 0 ? _minHopperLevelPence : StartingFloatPence);
        cmd.Parameters.AddWithValue("$max", _games > 0 ? _maxHopperLevelPence : StartingFloatPence);
        cmd.Parameters.AddWithValue("$id", _sessionId);
        cmd.ExecuteNonQuery();
    }

    private void Exec(string sql)
    {
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}

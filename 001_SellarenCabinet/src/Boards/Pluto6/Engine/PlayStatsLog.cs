using System.Text;

namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

/// <summary>
/// Passive per-game statistics, one CSV row per game.
///
/// Shape: daily file <c>playstats-YYYYMMDD.csv</c> in the logs folder; a header row written when
/// the day file is created; columns
/// <c>ts_utc,machine,game_no,emulated_ms,stake_pence,win_pence,cash_in_pence,credit_pence,
/// bank_pence,coins_accepted,coins_refused,coins_dispensed,reel_positions,outcome</c> (outcome
/// WIN when <c>win_pence</c> &gt; 0, else LOSE). The writer flushes after every line.
///
/// Concurrency: single writer by contract — the engine serialises games, so one machine's file
/// has one writer at a time. Disk faults go to the catch, isolated from the cabinet like every
/// other log.
/// </summary>
public sealed class PlayStatsLog : IDisposable
{
    private const string HeaderRow = "ts_utc,machine,game_no,emulated_ms,stake_pence,win_pence,cash_in_pence,credit_pence,bank_pence,coins_accepted,coins_refused,coins_dispensed,reel_positions,outcome";

    private readonly string _path;
    private readonly string _machineName;
    private StreamWriter? _writer;

    internal PlayStatsLog(string machineName, string logsFolder, DateTime date)
    {
        // Whitespace-only names and folders are refused here, so a bad name fails at construction
        // rather than on each game.
        ArgumentException.ThrowIfNullOrWhiteSpace(machineName);
        ArgumentException.ThrowIfNullOrWhiteSpace(logsFolder);
        _machineName = machineName;
        // The date is fixed at construction, so rows keep going to this file past midnight. The
        // ts_utc column still uses the current time.
        _path = Path.Combine(logsFolder, $"playstats-{date:yyyyMMdd}.csv");
    }

    /// <summary>The current day's file path — useful for tests and for an operator locating it.</summary>
    public string FilePath => _path;

    public void EmitGame(in ActivityLog.GameRow row)
    {
        try
        {
            EnsureOpen();
            // EnsureOpen swallows open failures and leaves the writer null. That game's row is
            // then dropped, and the next game tries to open the file again.
            if (_writer is null)
            {
                return;
            }

            // Fields: ts,machine,game_no,emulated_ms,stake,win,cash_in,credit,bank,accepted,refused,
            // dispensed,positions,outcome. Machine names could hold commas in principle (they are
            // operator-chosen), so both it and the joined reel list go through quoting.
            _writer.WriteLine(string.Join(
                ',',
                DateTime.UtcNow.ToString("O"),
                Csv(_machineName),
                row.GameNo,
                row.EmulatedMs,
                row.StakePence,
                row.WinPence,
                row.CashInPence,
                row.CreditPence,
                row.BankPence,
                row.CoinsAccepted,
                row.CoinsRefused,
                row.CoinsDispensed,
                Csv(row.ReelPositions),
                row.WinPence > 0 ? "WIN" : "LOSE"));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    // Opening the day's stream writes the header row only when the file is new, so a reopen of an
    // existing day does not duplicate the header mid-file.
    private void EnsureOpen()
    {
        if (_writer is not null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Existence is checked before the stream is opened, because opening for append creates
            // the file.
            var isNewFile = !File.Exists(_path);
            // No byte-order mark, so the header is the first bytes in the file.
            var encoding = new UTF8Encoding(false);
            // AutoFlush puts each row on disk as it is written, so a crash loses at most the row
            // in progress.
            _writer = new StreamWriter(_path, append: true, encoding) { AutoFlush = true };
            if (isNewFile)
            {
                _writer.WriteLine(HeaderRow);
            }
        }
        catch (IOException)
        {
            // Reset so that the next EmitGame retries the open instead of using a half-built
            // writer.
            _writer = null;
        }
        catch (UnauthorizedAccessException)
        {
            _writer = null;
        }
    }

    // RFC 4180-style: quote when the value holds a comma, quote, or newline; double embedded
    // quotes within a quoted field.
    private static string Csv(string value) =>
        value.IndexOfAny([',', '"', '\n', '\r']) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;

    public void Dispose()
    {
        try
        {
            // Both disk faults and a writer already disposed are swallowed, so Dispose can be
            // called more than once without throwing.
            _writer?.Flush();
            _writer?.Dispose();
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }
}

using System.Text;
using Sellaren.Core.State;
using Sellaren.Core.Storage;

namespace Sellaren.WinUI;

/// <summary>
/// The machine's memory: the battery it owns, snapshots of it, save states, rewind, and the
/// session's games and winnings meters that travel with them.
/// </summary>
public abstract partial class EmulatorHost
{
    /// <summary>Opens a save state of a machine whose board keeps no state of its own: its battery image follows.</summary>
    private static readonly byte[] BatteryStateHeader = Encoding.ASCII.GetBytes("SLSS\u0001");

    private readonly bool _resume;
    private bool _saveSuppressed;
    private (int GamesPlayed, long WinningsTenP) _meterBase;
    private (int GamesPlayed, long WinningsTenP) _meterZero;

    /// <summary>The battery file the machine keeps its memory in.</summary>
    public string BatteryPath { get; }

    /// <summary>Whether another cabinet owns the battery, so this machine plays a copy it never saves.</summary>
    public bool IsScratchSession { get; }

    /// <summary>Whether the machine's memory is kept from the battery file as it closes.</summary>
    public bool BatterySaveOnDisposeSuppressed => _saveSuppressed || IsScratchSession;

    /// <summary>Whether the machine leaves a package to resume the game from as it closes.</summary>
    public bool SaveResumeStateOnFinish { get; set; }

    /// <summary>Whether the machine's set has a RAM image of its own to go back to.</summary>
    public bool HasSetRam => _session.HasSetRam;

    /// <summary>Keeps the machine from writing its battery as it closes: another machine now owns the file.</summary>
    public void SuppressBatterySaveOnDispose() => _saveSuppressed = true;

    /// <summary>Writes the battery now, unless the file is not this machine's to write.</summary>
    public void SaveBatteryNow()
    {
        if (BatterySaveOnDisposeSuppressed) return;
        var battery = Wiring.Battery;
        byte[] image;
        object companions;
        lock (SyncRoot)
        {
            if (!battery.MayWrite(BatteryPath, out var refusal))
            {
                _notice = refusal ?? _notice;
                return;
            }
            image = battery.Capture();
            companions = battery.CaptureCompanions();
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(BatteryPath))!);
            AtomicFile.WriteAllBytes(BatteryPath, image);
            battery.WriteCompanions(BatteryPath, companions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _notice = "The battery could not be saved: " + ex.Message;
        }
    }

    /// <summary>Saves the battery and lets another machine claim it, before this one has closed.</summary>
    public void ReleaseBatteryOwnership()
    {
        if (IsScratchSession) return;
        SaveBatteryNow();
        _saveSuppressed = true;
        BatteryLock.Release(BatteryPath);
    }

    /// <summary>What the machine leaves behind as it closes: its battery and resume package, and its claim on the file.</summary>
    private void OnClosing()
    {
        if (!BatterySaveOnDisposeSuppressed)
        {
            SaveBatteryNow();
            try
            {
                lock (SyncRoot)
                {
                    if (SaveResumeStateOnFinish) Wiring.States?.SaveResume(BatteryPath);
                    else Wiring.States?.DeleteResume(BatteryPath);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                OpenLog.Write($"host: {RomName} left no resume package: {ex.Message}");
            }
        }
        if (!IsScratchSession) BatteryLock.Release(BatteryPath);
    }

    /// <summary>Picks the game up where the machine was closed, when it left a package to resume from.</summary>
    private void RestoreResumeState()
    {
        if (!_resume || Wiring.States is not { } states) return;
        lock (SyncRoot)
        {
            if (!states.TryRestoreResume(BatteryPath, out var reason) && reason is not null) _notice = reason;
        }
    }

    /// <summary>The board's battery RAM as it stands, and the board time it was taken at.</summary>
    public (byte[] Nvram, long Cycles) CaptureNvram()
    {
        lock (SyncRoot) return (Board.Nvram.ToArray(), Board.Cycles);
    }

    /// <summary>Resets the machine with its RAM cleared, and puts the set's own RAM back when asked.</summary>
    /// <returns>A problem to show, or null.</returns>
    public string? ClearRamAndReset(bool reloadSetRam)
    {
        lock (SyncRoot)
        {
            var problem = _session.ClearRamAndReset(reloadSetRam);
            Rebase((0, 0));
            _runFault = null;
            return problem;
        }
    }

    /// <summary>Clears the RAM and puts back what the set shipped with.</summary>
    /// <returns>A problem to show, or null.</returns>
    public string? RestoreSetRam()
    {
        lock (SyncRoot)
        {
            var problem = _session.RestoreSetRam();
            Rebase((0, 0));
            _runFault = null;
            return problem;
        }
    }

    #region Meters

    /// <summary>The games played and the winnings, in ten-pence units, this session has counted.</summary>
    public (int GamesPlayed, long WinningsTenP) CaptureMeterState()
    {
        lock (SyncRoot)
        {
            if (Wiring.States is { } states) return states.SessionMeters;
            var (games, winnings) = RawMeters();
            return (_meterBase.GamesPlayed + games - _meterZero.GamesPlayed,
                _meterBase.WinningsTenP + winnings - _meterZero.WinningsTenP);
        }
    }

    /// <summary>The session's own counts: its games, and what its hoppers paid, in ten-pence units.</summary>
    private (int GamesPlayed, long WinningsTenP) RawMeters() =>
        (_session.GamesPlayed, Wiring.Hoppers().Sum(hopper => hopper.CoinsPaid * hopper.PencePerCoin) / 10);

    /// <summary>Makes the meters read the given counts from here on.</summary>
    private void Rebase((int GamesPlayed, long WinningsTenP) meters)
    {
        if (Wiring.States is { } states)
        {
            states.RestoreSessionMeters(meters.GamesPlayed, meters.WinningsTenP);
            return;
        }
        _meterBase = meters;
        _meterZero = RawMeters();
    }

    #endregion

    #region Snapshots and save states

    /// <summary>Writes the battery's image to a snapshot file.</summary>
    public void SaveBatterySnapshot(string path)
    {
        byte[] image;
        lock (SyncRoot) image = Wiring.Battery.Capture();
        AtomicFile.WriteAllBytes(path, image);
    }

    /// <summary>Restarts the machine on a snapshot's battery image, with the meters it was taken at.</summary>
    /// <returns>A problem to show, or null when the machine took the image.</returns>
    public string? RestoreBatterySnapshot(string path, int gamesPlayed, long winningsTenP)
    {
        byte[] image;
        try
        {
            image = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "The snapshot could not be read: " + ex.Message;
        }
        lock (SyncRoot)
        {
            var problem = _session.RestoreBattery(image);
            if (problem is null)
            {
                Rebase((gamesPlayed, winningsTenP));
                _runFault = null;
            }
            return problem;
        }
    }

    /// <summary>The machine's whole state, as its board captures it; else its battery image.</summary>
    public byte[] CaptureSaveState()
    {
        lock (SyncRoot)
        {
            if (Wiring.States is { } states) return states.CaptureState();
            return [.. BatteryStateHeader, .. Wiring.Battery.Capture()];
        }
    }

    /// <summary>Puts the machine back to a captured state, with the meters it was taken at.</summary>
    /// <returns>Why the state was refused, or null when the machine took it.</returns>
    public string? RestoreSaveState(byte[] state, int gamesPlayed, long winningsTenP)
    {
        ArgumentNullException.ThrowIfNull(state);
        lock (SyncRoot)
        {
            string? problem;
            if (Wiring.States is { } states)
            {
                try
                {
                    problem = states.RestoreState(state, gamesPlayed, winningsTenP);
                }
                catch (StateFormatException ex)
                {
                    return ex.Message;
                }
            }
            else
            {
                if (!state.AsSpan().StartsWith(BatteryStateHeader)) return "The state was not taken on a machine of this kind.";
                problem = _session.RestoreBattery(state.AsSpan(BatteryStateHeader.Length));
                if (problem is null) Rebase((gamesPlayed, winningsTenP));
            }
            if (problem is null) _runFault = null;
            return problem;
        }
    }

    /// <summary>The games the machine can step back to, where its board keeps them.</summary>
    public IReadOnlyList<GameRewindFrame> RewindFrames
    {
        get
        {
            lock (SyncRoot) return Wiring.States?.RewindFrames ?? [];
        }
    }

    /// <summary>Steps the machine back to a game it played.</summary>
    /// <returns>A problem to show, or null when the machine stepped back.</returns>
    public string? RewindToGame(int gamesAgo)
    {
        lock (SyncRoot) return Wiring.States is { } states ? states.RewindToGame(gamesAgo) : "This machine keeps no games to step back to.";
    }

    #endregion
}

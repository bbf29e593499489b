using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.State;
using Sellaren.Core.Boards.Electrocoin.Storage;
using Sellaren.Core.State;

namespace Sellaren.Cabinet.Boards.Electrocoin;

/// <summary>
/// The Electrocoin family's states-and-resume screen: capture / restore of a <see cref="MachineState"/>
/// snapshot, the per-game rewind ring, and the resume artefact, all behind the
/// neutral <see cref="ICabinetStates"/> seam.
///
/// The state screen reaches these through the seam, not by downcasting the platform to one
/// family.
/// </summary>
public sealed class ElectrocoinStates : ICabinetStates
{
    private readonly Machine _machine;
    private readonly CabinetMeters _meters;
    private readonly Func<byte> _operatorDip;
    private readonly Action? _resumed;
    private readonly GameRewindBuffer _rewind = new(RewindCapacity);
    /// <summary>
    /// This is the start prompt as last seen. It detects a rising edge and must be resynced after
    /// any jump in state, or that jump would read as a new prompt.
    /// </summary>
    private bool _prevStartPrompted;
    private readonly Action? _rebased;

    /// <summary>The rewind ring holds this many games.</summary>
    public const int RewindCapacity = 20;

    /// <summary>Wraps one machine. <paramref name="meters"/> holds the machine's played count and paid winnings.</summary>
    public ElectrocoinStates(Machine machine, CabinetMeters meters, Func<byte> operatorDip,
                             Action? rebased = null, Action? resumed = null)
    {
        _machine = machine ?? throw new ArgumentNullException(nameof(machine));
        _meters = meters ?? throw new ArgumentNullException(nameof(meters));
        _operatorDip = operatorDip ?? throw new ArgumentNullException(nameof(operatorDip));
        _rebased = rebased;
        _resumed = resumed;
    }

    /// <summary>Captures the machine's bytes.</summary>
    public byte[] CaptureState() => MachineState.Capture(_machine);

    /// <summary>Restores a captured state. A capture in a format it cannot read is refused, never loaded.</summary>
    public string? RestoreState(ReadOnlySpan<byte> state, int gamesPlayed, long winningsTenP)
    {
        // Only a format refusal is caught and turned into a message. Any other exception
        // propagates to the caller.
        try
        {
            MachineState.Restore(_machine, state);
            // The operator's current DIP byte overrides whatever the captured state held.
            _machine.DipSwitches.LoadByte(_operatorDip());
        }
        catch (StateFormatException thrown)
        {
            return thrown.Message;
        }
        // The meters are restored only after a successful restore, and before the rebased callback
        // so that it sees them.
        _meters.RestoreSession(gamesPlayed, winningsTenP);
        _rebased?.Invoke();
        return null;
    }

    /// <summary>The session's played count and paid winnings, for the state file's meters section.</summary>
    public (int GamesPlayed, long WinningsTenP) SessionMeters => (_meters.GamesPlayed, _meters.WinningsTenP);

    /// <summary>Seeds the session's played count and paid winnings from a captured state's meters section.</summary>
    public void RestoreSessionMeters(int gamesPlayed, long winningsTenP)
    {
        _meters.RestoreSession(gamesPlayed, winningsTenP);
        _rebased?.Invoke();
    }

    /// <summary>The rewind ring, newest first.</summary>
    public IReadOnlyList<GameRewindFrame> RewindFrames => _rewind.FramesNewestFirst;

    /// <summary>The frames held.</summary>
    public int RewindCount => _rewind.Count;

    /// <summary>Rewinds the live machine to a captured pre-game state.</summary>
    public string? RewindToGame(int gamesAgo)
    {
        try
        {
            // A gamesAgo outside the ring, or an unreadable frame, is returned as a message rather
            // than thrown.
            _rewind.StepBack(_machine, gamesAgo);
        }
        catch (ArgumentOutOfRangeException thrown)
        {
            return thrown.Message;
        }
        catch (StateFormatException thrown)
        {
            return thrown.Message;
        }
        _meters.ArmBootSettle();
        // The resync stops the restored prompt from looking like a fresh edge, which would capture
        // a pending frame at once.
        _prevStartPrompted = _machine.Peripherals.LampWatch.StartPrompted;
        return null;
    }

    /// <summary>
    /// Restores the resume artefact, or reports why it was refused; on a refusal the battery file
    /// is re-loaded and the machine reset, so a failed resume never leaves half a machine.
    /// </summary>
    public bool TryRestoreResume(string batteryPath, out string? reason)
    {
        if (ResumeState.TryRestore(_machine, batteryPath, out reason))
        {
            // On success the operator's DIP byte is reapplied, the meters settle again and the
            // prompt edge is resynced before the resumed callback runs.
            _machine.DipSwitches.LoadByte(_operatorDip());
            _meters.ArmBootSettle();
            _prevStartPrompted = _machine.Peripherals.LampWatch.StartPrompted;
            _resumed?.Invoke();
            return true;
        }
        // A false with no reason leaves the machine as it was. Only a refusal that gives a reason
        // reloads the battery and resets.
        if (reason is not null)
        {
            CabinetBattery.Load(_machine, batteryPath);
            _machine.Reset();
        }
        return false;
    }

    /// <summary>Saves the resume artefact next to the battery.</summary>
    public void SaveResume(string batteryPath) => ResumeState.TrySave(_machine, batteryPath);

    /// <summary>Deletes the resume artefact, for a reset that must be a reset.</summary>
    public void DeleteResume(string batteryPath) => ResumeState.Delete(batteryPath);

    /// <summary>
    /// Call after a slice's time has been given to the emulator: records the finished game's frame
    /// and captures the next pending one when the machine has just raised its start prompt.
    /// </summary>
    public void AfterBatch(bool gameCompleted)
    {
        // The finished game is recorded before the next pending frame is captured, so one slice
        // can do both in that order.
        if (gameCompleted)
            _rewind.CompleteGame(_meters.GamesPlayed, FormatOutcome(), _meters.WinningsTenP);

        bool prompted = _machine.Peripherals.LampWatch.StartPrompted;
        // Capture happens only on the rising edge, so a prompt held across many slices captures
        // once.
        if (prompted && !_prevStartPrompted)
            _rewind.CapturePending(_machine, _meters.WinningsTenP);
        _prevStartPrompted = prompted;
    }

    // The machine's own account of the game: its reel stops, centre symbols in reel
    // order joined with hyphens.
    private string FormatOutcome()
    {
        var reels = _machine.Peripherals.Reels;
        // With no reels the outcome is an empty string.
        if (reels.Count == 0)
            return string.Empty;
        int[] positions = new int[reels.Count];
        for (int i = 0; i < reels.Count; i++)
            positions[i] = reels[i].Position;
        var band = _machine.Profile.ReelBands.CentreSymbols(positions);
        return string.Join("-", band);
    }
}

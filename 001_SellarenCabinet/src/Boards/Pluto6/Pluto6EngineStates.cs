using System;
using System.Collections.Generic;
using System.Globalization;
using Sellaren.Core.State;
using Sellaren.Cabinet.Boards.Pluto6.Engine;

namespace Sellaren.Cabinet.Boards.Pluto6;

/// <summary>
/// Save states for the Pluto 6 cabinet engine. Capture and restore are the
/// engine's own captured content and apply.
/// </summary>
public sealed class Pluto6EngineStates : ICabinetStates
{
    private readonly Pluto6CabinetEngine _engine;

    public Pluto6EngineStates(Pluto6CabinetEngine engine)
    {
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
    }

    public byte[] CaptureState() => _engine.CaptureMachineState();

    /// <summary>
    /// The meter arguments are ignored because the meters return with the machine state. An empty
    /// state is refused with a message before the engine sees it.
    /// </summary>
    public string? RestoreState(ReadOnlySpan<byte> state, int gamesPlayed, long winningsTenP)
    {
        return state.IsEmpty ? "The save state is empty." : _engine.RestoreMachineState(state);
    }

    /// <summary>The games played and the winnings in 10p units.</summary>
    public (int GamesPlayed, long WinningsTenP) SessionMeters
    {
        get
        {
            // Before the engine publishes a snapshot, both meters read zero.
            var snapshot = _engine.TryGetSnapshot(out var current) ? current : null;
            return snapshot is null
                ? (0, 0)
                : (snapshot.Stats.GamesPlayed, snapshot.Stats.WinningsPence / 10);
        }
    }

    public void RestoreSessionMeters(int gamesPlayed, long winningsTenP)
    {
        // Deliberately empty. The session meters come from the machine's own
        // bank, which is part of the captured machine state that RestoreState
        // already put back.
    }

    public IReadOnlyList<GameRewindFrame> RewindFrames
    {
        get
        {
            var retained = _engine.RewindFrames;
            var frames = new GameRewindFrame[retained.Count];
            for (int i = 0; i < frames.Length; i++)
            {
                var frame = retained[i];
                // Invariant culture keeps the decimal point a dot on any host locale: 1,250 pence
                // shows as "credit £12.50".
                var credit = string.Create(CultureInfo.InvariantCulture,
                    $"credit £{frame.CreditPence / 100.0:0.00}");
                // Bank is converted to 10p units the same way SessionMeters converts winnings.
                frames[i] = new GameRewindFrame(frame.GameNumber, credit, frame.BankPence / 10, Array.Empty<byte>());
            }
            return frames;
        }
    }

    public int RewindCount => _engine.RewindFrames.Count;

    public string? RewindToGame(int gamesAgo)
    {
        var retained = _engine.RewindFrames;
        // gamesAgo counts from 1, so 1 selects retained[0]. Zero, negative and too-large values
        // return a message and leave the engine untouched.
        if (gamesAgo < 1 || gamesAgo > retained.Count) return "No game is retained that far back.";
        return _engine.RewindTo(retained[gamesAgo - 1].Id);
    }

    /// <summary>The engine keeps no resume payload of its own.</summary>
    public bool TryRestoreResume(string batteryPath, out string? reason)
    {
        reason = null;
        return false;
    }

    public void SaveResume(string batteryPath)
    {
    }

    public void DeleteResume(string batteryPath)
    {
    }
}

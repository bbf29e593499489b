using Sellaren.Core.State;

namespace Sellaren.Cabinet;

/// A board's own snapshot protocol, offered to the cabinet as callbacks.
///
/// Rewind and the resume package ride the same serializers: every replay-relevant bit of machine state has to cross
/// one of them before a frame can stand in for the game at that moment. A platform that extends one answers for its
/// whole machine through these calls.
public interface ICabinetStates
{
    /// Every registered chip's snapshot bytes in a fixed order, same layout `StateSnapshot.Capture` produces.
    byte[] CaptureState();

    /// Restores every chip's snapshot and returns the first one that refused, or null on success.
    string? RestoreState(ReadOnlySpan<byte> state, int gamesPlayed, long winningsTenP);

    /// The session's own games-played and winnings meters.
    (int GamesPlayed, long WinningsTenP) SessionMeters { get; }

    /// Restores the meters a capture-only path carried forward.
    void RestoreSessionMeters(int gamesPlayed, long winningsTenP);

    /// The most recent completed games' frames, oldest first.
    IReadOnlyList<GameRewindFrame> RewindFrames { get; }
    int RewindCount { get; }

    /// Rewinds to history frame `gamesAgo`.
    string? RewindToGame(int gamesAgo);

    /// Tries to load a `.ufmeresume` package from `batteryPath`. `reason` explains what was refused; `null` on success.
    bool TryRestoreResume(string batteryPath, out string? reason);

    /// Writes a `.ufmeresume` package next to `batteryPath`.
    void SaveResume(string batteryPath);

    /// Removes a saved `.ufmeresume` package at `batteryPath`.
    void DeleteResume(string batteryPath);
}

using Sellaren.Core.State;

namespace Sellaren.Core.Boards.Electrocoin.State;

/// <summary>
/// The rewind ring: the state of each of the last games as it began, newest first. A game's state
/// is captured when the machine prompts for it and filed when it ends; stepping back restores a
/// filed state and drops the games after it, keeping that game so it can be stepped back to again.
/// </summary>
public sealed class GameRewindBuffer(int capacity)
{
    private readonly List<GameRewindFrame> _frames = [];
    private (byte[] State, long WinningsTenP)? _pending;

    public int Capacity { get; } = capacity > 0 ? capacity : throw new ArgumentOutOfRangeException(nameof(capacity));

    /// <summary>The games held, newest first.</summary>
    public IReadOnlyList<GameRewindFrame> FramesNewestFirst => _frames;

    public int Count => _frames.Count;

    /// <summary>Captures the state a game starts from, with the winnings paid so far.</summary>
    public void CapturePending(Machine machine, long winningsTenP)
        => _pending = (MachineState.Capture(machine), winningsTenP);

    /// <summary>Files the game that began at the pending state; a game with none pending is not filed.</summary>
    public void CompleteGame(int gameNumber, string? outcome, long winningsTenP)
    {
        if (_pending is not { } pending) return;
        _frames.Insert(0, new GameRewindFrame(gameNumber, outcome, winningsTenP - pending.WinningsTenP, pending.State));
        if (_frames.Count > Capacity) _frames.RemoveAt(_frames.Count - 1);
        _pending = null;
    }

    /// <summary>Puts the machine back as it was when the game <paramref name="gamesAgo"/> games back (1 for the last) began.</summary>
    /// <exception cref="ArgumentOutOfRangeException">The ring holds no game that far back.</exception>
    /// <exception cref="StateFormatException">The game's state cannot be restored onto this machine.</exception>
    public void StepBack(Machine machine, int gamesAgo)
    {
        ArgumentNullException.ThrowIfNull(machine);
        if (gamesAgo < 1 || gamesAgo > _frames.Count)
            throw new ArgumentOutOfRangeException(nameof(gamesAgo), $"The ring holds {_frames.Count} game(s); it cannot step back {gamesAgo}.");
        MachineState.Restore(machine, _frames[gamesAgo - 1].State);
        _frames.RemoveRange(0, gamesAgo - 1);
        _pending = null;
    }
}

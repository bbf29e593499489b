namespace Sellaren.Core.Boards;

/// <summary>
/// Seats a player at a board: hands on its play and its account, and lets go of the controls
/// once the games limit is reached.
/// </summary>
public sealed class BoardAutoplaySeat<T> : IAutoplay, IAutoplayAccountSource where T : class, IAutoplay
{
    public BoardAutoplaySeat(T player)
    {
        ArgumentNullException.ThrowIfNull(player);
        Player = player;
    }

    /// <summary>The seated player.</summary>
    public T Player { get; }

    public bool IsEngaged => Player.IsEngaged;
    public int GamesPlayed => Player.GamesPlayed;
    public int? StopAfterGames { get; set; }
    public string Status => Limited ? $"Stopped after {GamesPlayed} games" : Player.Status;
    public IAutoplayAccount? Account => Player as IAutoplayAccount;

    /// <summary>The player's games when it was last engaged; the limit counts from there.</summary>
    private int _gamesAtEngage;

    private bool Limited => StopAfterGames is { } limit && GamesPlayed - _gamesAtEngage >= limit;

    public void Engage()
    {
        Player.Engage();
        _gamesAtEngage = GamesPlayed;
    }

    public void Disengage() => Player.Disengage();

    public void Tick()
    {
        if (!Player.IsEngaged) return;
        if (Limited)
        {
            Player.Disengage();
            return;
        }
        Player.Tick();
    }
}

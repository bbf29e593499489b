namespace Sellaren.Core.Boards.Scorpion4;

/// <summary>Reads a Scorpion 4 game's books out of its RAM, keeping what the last game staked.</summary>
public sealed class Scorpion4Accounting
{
    private readonly Scorpion4AccountingMap _map;
    private long _wagered = -1;
    private long _lastStake;

    public Scorpion4Accounting(Scorpion4AccountingMap map)
    {
        ArgumentNullException.ThrowIfNull(map);
        _map = map;
    }

    /// <summary>The books as the RAM holds them now.</summary>
    public Scorpion4AccountingReading Observe(ReadOnlySpan<byte> ram)
    {
        var wagered = Scorpion4RamCell.Sum(_map.Wagered, ram);
        // A rise in the wagered total is the stake of the game that made it; a fall (RAM cleared)
        // starts the count again.
        if (_wagered >= 0 && wagered > _wagered) _lastStake = wagered - _wagered;
        _wagered = wagered;
        int? percent = _map.GamePercent is { } cell ? (int)cell.Read(ram) : null;
        return new Scorpion4AccountingReading(Scorpion4RamCell.Sum(_map.Credit, ram), wagered,
            Scorpion4RamCell.Sum(_map.Won, ram), _lastStake, percent);
    }
}

namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// Watches a game's lamp refreshes for what the deck lamps say: whether the start lamp prompts,
/// whether holds or nudges are offered, and whether a lit hold lamp is steady or flashing. A lamp
/// that has kept its state for <see cref="SteadyRefreshes"/> refreshes is steady.
/// </summary>
public sealed class ElectrocoinLampWatch(LampMap map)
{
    /// <summary>Refreshes a lamp must keep its state for to count as steady.</summary>
    public const int SteadyRefreshes = 8;

    private readonly LampMap _map = map ?? throw new ArgumentNullException(nameof(map));
    private byte[] _lamps = [];
    private readonly int[] _holdSince = new int[3];
    private int _unchanged;

    /// <summary>Whether a lamp port-bit is lit in a lamp image; ports past the image are dark.</summary>
    public static bool IsLampLit(byte[] lamps, int port, byte mask)
        => lamps is not null && (uint)port < (uint)lamps.Length && (lamps[port] & mask) != 0;

    /// <summary>How many lamp refreshes the watch has seen.</summary>
    public long Refreshes { get; private set; }

    /// <summary>Whether the lamps have not changed for <see cref="SteadyRefreshes"/> refreshes.</summary>
    public bool IsStable => Refreshes > 0 && _unchanged >= SteadyRefreshes;

    /// <summary>Whether the start lamp is lit, prompting a game.</summary>
    public bool StartPrompted => Lit(_map.Start);

    /// <summary>Whether any hold lamp is lit, offering holds.</summary>
    public bool HoldOffered => HoldLamp(0) || HoldLamp(1) || HoldLamp(2);

    /// <summary>Whether any nudges-remaining lamp is lit.</summary>
    public bool NudgeOffered => Lit(_map.NudgesRemaining1) || Lit(_map.NudgesRemaining2) || Lit(_map.NudgesRemaining3);

    /// <summary>Whether reel <paramref name="reel"/>'s (0 to 2) hold lamp is lit.</summary>
    public bool HoldLamp(int reel) => reel switch
    {
        0 => Lit(_map.Hold1),
        1 => Lit(_map.Hold2),
        2 => Lit(_map.Hold3),
        _ => false,
    };

    /// <summary>Whether a hold lamp is lit and has stayed lit for <see cref="SteadyRefreshes"/> refreshes.</summary>
    public bool AnyHoldLampSteady => Enumerable.Range(0, 3).Any(r => HoldLamp(r) && _holdSince[r] >= SteadyRefreshes);

    /// <summary>Whether a hold lamp is lit after changing within the last <see cref="SteadyRefreshes"/> refreshes: a flash on.</summary>
    public bool AnyHoldLampFlashingOn => Enumerable.Range(0, 3).Any(r => HoldLamp(r) && _holdSince[r] < SteadyRefreshes);

    /// <summary>Takes one refresh of the lamp image.</summary>
    public void Observe(ReadOnlySpan<byte> lamps)
    {
        bool[] before = [HoldLamp(0), HoldLamp(1), HoldLamp(2)];
        _unchanged = lamps.SequenceEqual(_lamps) ? _unchanged + 1 : 0;
        if (!lamps.SequenceEqual(_lamps)) _lamps = lamps.ToArray();
        for (int r = 0; r < 3; r++)
            _holdSince[r] = HoldLamp(r) == before[r] ? _holdSince[r] + 1 : 0;
        Refreshes++;
    }

    private bool Lit(LampAddress lamp) => lamp.IsLit(_lamps);
}

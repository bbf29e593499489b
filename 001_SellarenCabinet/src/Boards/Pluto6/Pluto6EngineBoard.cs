/*
 * Adapts a Pluto6CabinetEngine to the generic IBoard interface by reading from the engine's latest
 * published snapshot instead of executing instructions. Step and Run throw, because the engine
 * only advances through its slice stepper. Reset only asks the engine to reset. Snapshot turns the
 * engine snapshot into a CabinetSnapshot and picks the seat's own station when a headless host is
 * attached. The switch hooks do nothing.
 */
using System;
using System.Linq;
using Sellaren.Core.Boards;
using Sellaren.Cabinet.Boards.Pluto6.Engine;

namespace Sellaren.Cabinet.Boards.Pluto6;

public sealed class Pluto6EngineBoard : IBoard
{
    public Pluto6EngineBoard(Pluto6CabinetEngine engine)
    {
        ArgumentNullException.ThrowIfNull(engine);
        Engine = engine;
    }

    internal Pluto6EngineBoard(Pluto6CabinetEngine engine, Pluto6HeadlessHost headless)
        : this(engine)
    {
        Headless = headless;
    }

    internal Pluto6CabinetEngine Engine { get; }
    internal Pluto6HeadlessHost? Headless { get; }
    public long ClockHz => 40_000_000L;
    public long Cycles => Engine.LiveCycles;
    public int SwitchColumns => 0;
    public bool CoinLockout => false;
    /// <summary>
    /// Reads zero until the engine has published its first snapshot.
    /// </summary>
    public long HopperCoinsPaid => Engine.TryGetSnapshot(out var snapshot) && snapshot is not null ? snapshot.CoinsDispensed : 0;
    public ReadOnlySpan<byte> Nvram => ReadOnlySpan<byte>.Empty;

    public int Step() => throw new NotSupportedException(
        "The Pluto 6 cabinet engine is stepped in slices through its stepper, never by instruction.");

    public void Run(long cycles) => throw new NotSupportedException(
        "The Pluto 6 cabinet engine is stepped in slices through its stepper, never by board cycles.");

    public void Reset() => Engine.RequestReset();

    public CabinetSnapshot Snapshot()
    {
        if (!Engine.TryGetSnapshot(out var snapshot) || snapshot is null)
            // The engine has not published its opening slice: report a dark cabinet.
            return new CabinetSnapshot(0L, Array.Empty<byte>(), Array.Empty<byte>(), string.Empty, 31,
                Array.Empty<int>(), 0, 0);

        var reels = snapshot.Reels;
        var lampRows = snapshot.LampRows;
        var vfd = snapshot.VfdText;
        // Headless is only set through the internal constructor. Without it, or when the snapshot
        // lists no station boards, the top-level reels, lamps and display text are used.
        if (Headless is { } headless && snapshot.Boards.Count > 0)
        {
            // A headless station renders its own seat's board: its reels, its
            // lamps and its display text rather than the first station's.
            int seat = Pluto6CabinetPlatform.SeatBoard(snapshot, headless.Seat);
            var station = snapshot.Boards.First(board => board.Board == seat);
            reels = station.Reels;
            lampRows = station.LampRows;
            vfd = station.VfdText;
        }
        // Reel positions are copied in reel order. Each 32-bit lamp row becomes four little-endian
        // bytes, so three rows give twelve bytes.
        var positions = new int[reels.Count];
        for (int i = 0; i < positions.Length; i++) positions[i] = reels[i].Position;
        var lamps = Pluto6Frames.LampBytes(lampRows);
        var ledSegments = snapshot.LedSegments;
        // A null LedSegments list gives an empty LED array, and the segment bytes are copied as
        // they stand.
        var leds = new byte[ledSegments?.Count ?? 0];
        for (int i = 0; i < leds.Length; i++) leds[i] = ledSegments![i];
        return new CabinetSnapshot(
            snapshot.Cycles,
            lamps,
            leds,
            vfd,
            Pluto6Frames.FullAlphaDuty,
            positions,
            0,
            0);
    }

    public byte Switches(int column) => 0;

    public void SetSwitches(int column, byte levels)
    {
        // Pluto 6 inserts coins and presses buttons as machine inputs, so it
        // has no external switch matrix at all.
    }
}

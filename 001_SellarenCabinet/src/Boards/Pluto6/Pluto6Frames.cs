using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.State;
using Sellaren.Core.Boards.Pluto6.Soak;
using Sellaren.Core.Devices;
using Sellaren.Core.Devices.Lamps;
using Sellaren.Core.Devices.SegmentDisplays;
using Sellaren.Cabinet.Boards.Pluto6.Engine;

namespace Sellaren.Cabinet.Boards.Pluto6;

/// <summary>
/// Translates engine snapshots into the renderer's frame, packing the lamp
/// rows and seven-segment codes into the renderer's own byte order.
/// </summary>
public static class Pluto6Frames
{
    /// <summary>The full brightness duty reported for the display.</summary>
    public const int FullAlphaDuty = 31;

    /// <summary>
    /// When boards are linked (Totals.Boards &gt; 0), games played, coins rejected, coins accepted
    /// and hopper payout cover the whole group. Credit, bank, stake and target always come from
    /// this snapshot's own Stats.
    /// </summary>
    public static CabinetFrame Build(Pluto6CabinetSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var positions = new int[snapshot.Reels.Count];
        for (int i = 0; i < positions.Length; i++) positions[i] = snapshot.Reels[i].Position;
        bool linked = snapshot.Totals.Boards > 0;
        var (gamesPlayed, stakedPence, winningsPence) = linked
            ? (snapshot.Totals.GamesPlayed, snapshot.Totals.StakedPence, snapshot.Totals.WinningsPence)
            : (snapshot.Stats.GamesPlayed, snapshot.Stats.StakedPence, snapshot.Stats.WinningsPence);
        long coinsRejected = linked ? snapshot.Totals.CoinsRefused : snapshot.CoinsRejected;

        // The engine reports the segment codes in cabinet order; repack them
        // into the renderer's own fixture order.
        byte[] cabinetSegments = LedSegments(snapshot);
        // LedSegments returns cabinet order, so every source ends up in frame order here.
        var frameSegments = new byte[cabinetSegments.Length];
        for (int i = 0; i < frameSegments.Length; i++)
            frameSegments[i] = SegmentOrder.FromCabinetOrder(cabinetSegments[i]);
        var boardState = new CabinetSnapshot(snapshot.Cycles, LampBytes(snapshot.LampRows),
            frameSegments, snapshot.VfdText ?? string.Empty, FullAlphaDuty,
            positions, 0, 0);

        long hopperDispensed = linked ? snapshot.Totals.CoinsDispensed : snapshot.CoinsDispensed;
        return new CabinetFrame(
            0L,
            boardState,
            40_000_000L,
            Array.Empty<long>(),
            0L,
            coinsRejected,
            snapshot.Stats.MoneyWordsKnown ? snapshot.Stats.CreditPence : null,
            snapshot.Stats.MoneyWordsKnown ? snapshot.Stats.BankPence : null,
            snapshot.Stats.StakePence > 0 ? snapshot.Stats.StakePence : null,
            snapshot.Stats.TargetPercent,
            snapshot.PacePercent,
            false,
            false)
        {
            Hoppers = [new HopperReading(hopperDispensed, false, 100) { ReportsMotor = false }],
            CoinsAccepted = linked
                ? snapshot.Boards.Sum(board => board.CoinsAccepted)
                : snapshot.CoinsAccepted,
            ReelsDriven = snapshot.Reels.Select(reel => reel.Driven).ToArray(),
            GamesPlayed = gamesPlayed,
            Displays = DisplaysFor(frameSegments.Length),
            NamedLamps = snapshot.NamedLamps,
            BoardState = snapshot,
        };
    }

    /// <summary>
    /// A single station's cabinet frame: its own reels, lamps, segment
    /// displays and accounting, with the whole snapshot as its board state.
    /// </summary>
    public static CabinetFrame BuildStation(Pluto6CabinetSnapshot snapshot, BoardSnapshot station)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(station);
        var positions = new int[station.Reels.Count];
        for (int i = 0; i < positions.Length; i++) positions[i] = station.Reels[i].Position;
        // A station's segments come only from its digit strings; segment bytes are not consulted.
        var cabinetSegments = EncodeDigits(station.LedDigits);
        var frameSegments = new byte[cabinetSegments.Length];
        for (int i = 0; i < frameSegments.Length; i++)
            frameSegments[i] = SegmentOrder.FromCabinetOrder(cabinetSegments[i]);
        var boardState = new CabinetSnapshot(snapshot.Cycles, LampBytes(station.LampRows),
            frameSegments, station.VfdText ?? string.Empty, FullAlphaDuty,
            positions, 0, 0);
        var stats = station.Stats;
        return new CabinetFrame(
            0L,
            boardState,
            40_000_000L,
            Array.Empty<long>(),
            0L,
            station.CoinsRejected,
            stats.MoneyWordsKnown ? stats.CreditPence : null,
            stats.MoneyWordsKnown ? stats.BankPence : null,
            stats.StakePence > 0 ? stats.StakePence : null,
            stats.TargetPercent,
            snapshot.PacePercent,
            false,
            false)
        {
            Hoppers = [new HopperReading(station.CoinsDispensed, false, 100) { ReportsMotor = false }],
            CoinsAccepted = station.CoinsAccepted,
            ReelsDriven = station.Reels.Select(reel => reel.Driven).ToArray(),
            GamesPlayed = stats.GamesPlayed,
            Displays = DisplaysFor(frameSegments.Length),
            NamedLamps = station.NamedLamps,
            BoardState = snapshot,
        };
    }

    /// <summary>
    /// Display maps for up to 64 digits, built once per count so every frame
    /// shares one map.
    /// </summary>
    private static readonly DisplayMap[] MapsByDigits = Enumerable.Range(0, 65).Select(BuildMap).ToArray();

    /// <summary>
    /// Counts from 1 to 64 share a cached map. Larger counts build a new map on every call, and
    /// zero or negative counts get Empty.
    /// </summary>
    public static DisplayMap DisplaysFor(int digits) => digits switch
    {
        > 0 when digits < MapsByDigits.Length => MapsByDigits[digits],
        > 0 => BuildMap(digits),
        _ => DisplayMap.Empty,
    };

    /// <summary>
    /// The 32-bit lamp rows as the renderer's little-endian bytes.
    /// </summary>
    public static byte[] LampBytes(IReadOnlyList<uint> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Four bytes per row, least significant first: row 0x11223344 becomes 44 33 22 11.
        var bytes = new byte[rows.Count * 4];
        for (int i = 0; i < rows.Count; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(i * 4), rows[i]);
        return bytes;
    }

    /// <summary>
    /// The snapshot's seven-segment codes in cabinet order, taken from its
    /// segment bytes or, failing those, encoded from its digit strings.
    /// </summary>
    public static byte[] LedSegments(Pluto6CabinetSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var digits = snapshot.LedSegments;
        // Segment bytes win whenever present. Digit strings are used only when the byte list is
        // null or empty.
        if (digits is { Count: > 0 })
        {
            var bytes = new byte[digits.Count];
            // Put into cabinet order so both sources come out alike; callers map them back to
            // frame order.
            for (int i = 0; i < bytes.Length; i++) bytes[i] = SegmentOrder.ToCabinetOrder(digits[i]);
            return bytes;
        }
        return EncodeDigits(snapshot.LedDigits);
    }

    private static byte[] EncodeDigits(IReadOnlyList<string>? strings)
    {
        if (strings is not { Count: > 0 })
            return Array.Empty<byte>();
        // The engine's strings hold each digit's glyph with its decimal point
        // appended; encode them into the cabinet's segment order.
        var bytes = new byte[strings.Count];
        for (int i = 0; i < bytes.Length; i++)
        {
            var text = strings[i];
            // An empty string, like an unmatched glyph, encodes as a blank digit.
            byte code = text.Length > 0 ? FromGlyph(text[0]) : (byte)0;
            // A '.' after the glyph sets bit 7, the decimal point: "8." encodes as the code for
            // '8' with 0x80 added.
            if (text.Length > 1 && text[1] == '.') code |= 0x80;
            bytes[i] = SegmentOrder.ToCabinetOrder(code);
        }
        return bytes;
    }

    private static DisplayMap BuildMap(int digits) => digits <= 0
        ? DisplayMap.Empty
        : new DisplayMap(
            new Dictionary<int, SegmentSource> { [256] = new(0, digits) },
            null);

    /// <summary>The segment code a seven-segment glyph displays as.</summary>
    private static byte FromGlyph(char glyph)
    {
        // '?' is answered as blank before the search, so no code that decodes to '?' is ever
        // picked.
        if (glyph == '?')
            return 0;
        // Searches only the 7-bit codes, leaving bit 7 for the decimal point. The lowest matching
        // code wins, and no match gives blank.
        for (int code = 0; code < 128; code++)
            if (SevenSegmentFont.Decode((byte)code) == glyph) return (byte)code;
        return 0;
    }
}

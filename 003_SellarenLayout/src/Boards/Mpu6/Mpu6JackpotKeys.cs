using System.Buffers.Binary;

namespace Sellaren.Layout.Boards.Mpu6;

/// <summary>One jackpot meter input, and the stake a player put in to reach it.</summary>
public sealed record Mpu6JackpotKey(int Code, IReadOnlyList<int> StakesPence, int JackpotPence,
    int StakeKey, int JackpotKey, ushort KeyMatrix);

/// <summary>
/// The keys that register a jackpot, in a game's image.
/// </summary>
public static class Mpu6JackpotKeys
{
    const int MaxPins = 16;
    const int MaxRecords = 32;
    const int MaxStakes = 8;

    /// <summary>
    /// The jackpot arrangements in the first <c>SJKM</c> object that reads as
    /// one, in file order. Empty when the file carries none.
    /// </summary>
    public static IReadOnlyList<Mpu6JackpotKey> Read(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        var tag = System.Text.Encoding.ASCII.GetBytes("SJKM");
        // A tag-like string inside the code before the right one would be read
        // as the object and lose the search, so a read that does not check out
        // moves on to the next occurrence instead.
        for (var at = image.AsSpan().IndexOf(tag); at >= 0; at = Next(image, tag, at))
            if (TryRead(image, at, out var keys)) return keys;
        return Array.Empty<Mpu6JackpotKey>();
    }

    /// <summary>
    /// The arrangement that registers the jackpot to show. With a stake, among
    /// those betting that stake; otherwise the largest jackpot the file defines.
    /// </summary>
    public static Mpu6JackpotKey Choose(IReadOnlyList<Mpu6JackpotKey> keys, int? gamStake)
    {
        ArgumentNullException.ThrowIfNull(keys);
        IEnumerable<Mpu6JackpotKey> ways = keys;
        if (gamStake is { } stake && keys.Any(k => k.StakeKey == stake))
            ways = keys.Where(k => k.StakeKey == stake);
        return ways.OrderByDescending(k => k.JackpotPence).FirstOrDefault();
    }

    static int Next(byte[] image, byte[] tag, int after)
    {
        // Searching from one past the last hit keeps the loop moving and still finds overlapping
        // occurrences.
        var next = image.AsSpan(after + 1).IndexOf(tag);
        return next < 0 ? -1 : after + 1 + next;
    }

    static bool TryRead(byte[] image, int objectAt, out List<Mpu6JackpotKey> keys)
    {
        keys = new();
        // As read: pin table address at +4, jackpot reference list at +40, both big-endian; the
        // pin table opens with a 16-bit count from 1 to 16.
        if (Pointer(image, objectAt + 4) is not { } pins
         || Pointer(image, objectAt + 40) is not { } jackpots
         || Word(image, pins) is not { } count
         || count is < 1 or > MaxPins) return false;
        var pin = new int[count];
        for (var index = 0; index < count; index++)
            if (Long(image, pins + 2 + 4 * index) is not { } p || p > 0xFFFF) return false;
            else pin[index] = (int)p;
        // A zero reference ends the list; one that comes first counts as a failed read.
        for (var index = 0; index < 32; index++)
        {
            if (Long(image, jackpots + 4 * index) is not { } reference) return false;
            if (reference == 0) return keys.Count > 0;
            if (Offset(image, reference) is not { } record
             || !image.AsSpan(record).StartsWith("JKEY"u8)
             || Pointer(image, record + 6) is not { } bets
             || Pointer(image, record + 10) is not { } amounts
             || Long(image, amounts) is not { } twelve) return false;
            // This byte picks pins in Describe and is kept as Code.
            var stake = image[record + 4];
            var stakes = new List<int>();
            // Stakes end at a zero byte, at eight, or at the end of the image.
            for (var slot = 0; slot < MaxStakes && bets + slot < image.Length
                            && image[bets + slot] is not 0; slot++)
                stakes.Add(image[bets + slot]);
            keys.Add(Describe(stake, pin, stakes, (int)twelve));
        }
        return false; // A well-formed object is empty where it ends
    }

    /// <summary>
    /// Pins 28 to 31 give the jackpot key, pins 32 to 34 the stake key; those and pins 35
    /// to 42 together make the key matrix.
    /// </summary>
    static Mpu6JackpotKey Describe(int code, int[] pins, List<int> stakes, int jackpot)
    {
        int address = 0, stakeKey = 0, jackpotKey = 0;
        for (var index = 0; index < pins.Length; index++)
        {
            // Code comes from one byte, so only the first eight pins can be selected.
            if ((code & 1 << index) == 0) continue;
            switch (pins[index])
            {
                case >= 28 and <= 31:
                    // Pin 28 sets bit 3, pin 31 bit 0.
                    address |= 1 << (31 - pins[index]);
                    jackpotKey |= 1 << 31 - pins[index];
                    break;
                case >= 32 and <= 34:
                    // Pins 32 to 34 take bits 6 to 4, 35 to 38 bits 11 to 8, 39 to 42 bits 12 to
                    // 15; the groups never overlap and fit 16 bits, and other pins add nothing.
                    address |= 1 << (38 - pins[index]);
                    stakeKey |= 1 << 34 - pins[index];
                    break;
                case >= 35 and <= 38:
                    address |= 1 << (46 - pins[index]);
                    break;
                case >= 39 and <= 42:
                    address |= 1 << (12 + pins[index] - 39);
                    break;
            }
        }
        return new(code, stakes, jackpot, stakeKey, jackpotKey, (ushort)address);
    }

    static int? Offset(byte[] image, uint address)
    {
        // Image byte 0 is address 0x10_0000; working in long keeps the subtraction from wrapping
        // the unsigned address.
        long offset = address - 0x10_0000L;
        return offset < 0 || offset >= image.Length ? null : (int)offset;
    }

    static int? Pointer(byte[] image, int at) =>
        Long(image, at) is { } address ? Offset(image, address) : null;

    static uint? Long(byte[] image, int at) => at is < 0 || at + 4 > image.Length ? null
        : BinaryPrimitives.ReadUInt32BigEndian(image.AsSpan(at));

    static int? Word(byte[] image, int at) => at is < 0 || at + 2 > image.Length ? null
        : BinaryPrimitives.ReadUInt16BigEndian(image.AsSpan(at));
}

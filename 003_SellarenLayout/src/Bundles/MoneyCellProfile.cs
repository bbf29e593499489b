/*
 * Holds a money cell in JSON-friendly fields with a CPU-side hex address, and converts to and from
 * the Core MoneyCell, whose position is an offset into the file. ToCell subtracts the load address
 * and From adds it back, so a round trip with the same ramBase keeps the address value, though
 * From writes it without a "$" prefix.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards;

namespace Sellaren.Layout.Bundles;

public sealed record MoneyCellProfile
{
    public MoneyCellProfile(
        string Address,
        int Bytes = 2,
        int Pence = 1,
        string Order = "big",
        bool Bcd = false,
        int UnitsPerPenny = 0)
    {
        this.Address = Address;
        this.Bytes = Bytes;
        this.Pence = Pence;
        this.Order = Order;
        this.Bcd = Bcd;
        this.UnitsPerPenny = UnitsPerPenny;
    }

    [JsonPropertyName("address")]
    public string Address { get; init; } = string.Empty;

    [JsonPropertyName("bytes")]
    public int Bytes { get; init; } = 2;

    [JsonPropertyName("pence")]
    public int Pence { get; init; } = 1;

    /// <summary>"big" or "little".</summary>
    [JsonPropertyName("order")]
    public string Order { get; init; } = "big";

    [JsonPropertyName("bcd")]
    public bool Bcd { get; init; }

    /// <summary>
    /// Default 0: no doubling.
    /// </summary>
    [JsonPropertyName("unitsPerPenny")]
    public int UnitsPerPenny { get; init; }

    /// <summary>The CPU-side address as a number, e.g. 0x1605 from "$1605".</summary>
    public long AddressValue()
    {
        // Every dollar sign is removed, wherever it sits, and text that is not hex throws
        // FormatException instead of yielding a value.
        return long.Parse(
            Address.Trim().Replace("$", string.Empty, StringComparison.Ordinal),
            NumberStyles.HexNumber,
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The Core cell for this profile, given the file's load address.
    /// <paramref name="ramBase"/> is the address the file's first byte maps
    /// to.
    /// </summary>
    public MoneyCell ToCell(long ramBase)
    {
        // For "$1605" loaded at 0x1000 the offset is 0x605 (1541). An address below ramBase gives
        // a negative offset, and one outside int range throws OverflowException. Any Order other
        // than "little", ignoring case, reads as big-endian.
        return new MoneyCell(
            checked((int)(AddressValue() - ramBase)),
            Bytes,
            Pence,
            string.Equals(Order, "little", StringComparison.OrdinalIgnoreCase),
            Bcd,
            UnitsPerPenny);
    }

    public static MoneyCellProfile From(MoneyCell cell, long ramBase)
    {
        // "X4" pads to at least four uppercase hex digits, so offset 0x605 at base 0x1000 gives
        // "1605".
        return new MoneyCellProfile(
            (cell.Offset + ramBase).ToString("X4", CultureInfo.InvariantCulture),
            cell.Bytes,
            cell.Pence,
            cell.LittleEndian ? "little" : "big",
            cell.Bcd,
            cell.UnitsPerPenny);
    }

    /// <summary>
    /// The out parameters follow the constructor's order, so positional deconstruction lines up
    /// with construction.
    /// </summary>
    public void Deconstruct(
        out string Address,
        out int Bytes,
        out int Pence,
        out string Order,
        out bool Bcd,
        out int UnitsPerPenny)
    {
        Address = this.Address;
        Bytes = this.Bytes;
        Pence = this.Pence;
        Order = this.Order;
        Bcd = this.Bcd;
        UnitsPerPenny = this.UnitsPerPenny;
    }
}

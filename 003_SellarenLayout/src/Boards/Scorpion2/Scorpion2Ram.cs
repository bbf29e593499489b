using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Scorpion2;

namespace Sellaren.Layout.Boards.Scorpion2;

/// <summary>Where one money value sits in the board's RAM.</summary>
public sealed record Scorpion2RamCellProfile(int Address, int Bytes, int Pence, int? PenceAddress = null)
{
    /// <summary>
    /// A null PenceAddress becomes -1 in the board's RAM cell.
    /// </summary>
    public Scorpion2RamCell ToCell() => new(Address, Bytes, Pence, PenceAddress ?? -1);
}

/// <summary>One slide's coin value and its optional sensor input.</summary>
public sealed record Scorpion2SlideProfile(int Slide, int CoinPence, int? SensorInput = null)
{
    /// <summary>
    /// A null SensorInput becomes -1 in the board's slide.
    /// </summary>
    public Scorpion2Slide ToSlide() => new(Slide, CoinPence, SensorInput ?? -1);
}

using System.Text.Json.Serialization;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>How the coins of a payout chute look.</summary>
public enum PayoutChuteFinish
{
    Gold,
    Metal,
}

/// <summary>The payout chute: the coins the hoppers pay, piling in a tray.</summary>
public sealed record PayoutChuteElement : LayoutElement
{
    public PayoutChuteFinish Finish { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ShowTray { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TrayColour { get; init; }

    /// <summary>A coin's diameter; 0 sizes it to the tray.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double CoinDiameter { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CoinBrightness { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Weathering { get; init; }
}

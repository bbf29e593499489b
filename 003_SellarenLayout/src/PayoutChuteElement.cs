using System.Text.Json.Serialization;

namespace Sellaren.Layout;

/// <summary>The payout tray: coins the hopper pays drop into it and pile up, or fall through.</summary>
public sealed record PayoutChuteElement : LayoutElement
{
    /// <summary>What becomes of the coins once they land.</summary>
    public PayoutChuteFinish Finish { get; init; }

    /// <summary>Whether a tray is drawn below the chute.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ShowTray { get; init; }

    /// <summary>The tray's colour as '#AARRGGBB'; null keeps the theme's.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TrayColour { get; init; }

    /// <summary>A coin's diameter in canvas points; 0 sizes the coin to fit the tray.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double CoinDiameter { get; init; }

    /// <summary>How bright the coins are drawn, 0.3 to 1; null is full brightness.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CoinBrightness { get; init; }

    /// <summary>How worn the coins look, from new (0) to old (1); null is new.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Weathering { get; init; }
}

namespace Sellaren.WinUI;

/// <summary>The Pluto 6 reel presentation choices, read live from the bound editor settings
/// by every device page. Nothing here changes a save, a machine file or a theme file - the
/// choices stop at the screen.</summary>
internal sealed class Pluto6ReelPresentation
{
    /// <summary>
    /// Null until Bind. Until then SettleBounce is false, SettleAmount 0, StopFirmness 0.85 and
    /// ReelLamps FollowGame.
    /// </summary>
    private EditorSettings? _settings;

    /// <summary>True when the settle bounce should run: the setting is on and visual effects
    /// are not switched off.</summary>
    public bool SettleBounce
    {
        get
        {
            // Read once, so both checks test the same settings object even if Bind runs meanwhile.
            var settings = _settings;
            // The settings are read on every get, so a changed setting shows without rebinding.
            return settings != null && settings.ReelSettleBounce
                && settings.VisualEffectsQuality != VisualEffectsQuality.Off;
        }
    }

    /// <summary>The settle bounce amount from the settings, 0-100 as a 0-1 fraction.</summary>
    public double SettleAmount => Math.Clamp(_settings?.ReelSettleBounceAmount ?? 0, 0, 100) / 100.0;

    /// <summary>The stop firmness from the settings, 0-100 as a 0-1 fraction.</summary>
    public double StopFirmness => Math.Clamp(_settings?.ReelStopFirmness ?? 85, 0, 100) / 100.0;

    /// <summary>The "Reel Lights" policy from the settings: follow each game's own action,
    /// force them all lit, or force them all off.</summary>
    public ReelLampsMode ReelLamps => _settings?.ReelLamps ?? ReelLampsMode.FollowGame;

    /// <summary>Binds the editor settings the presentation reads.</summary>
    public void Bind(EditorSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
    }

    /// <summary>The window-style lamp level for a symbol row under the saved "Reel Lights" policy.</summary>
    public double RowLevel(double level) => ReelLamps switch
    {
        ReelLampsMode.AlwaysLit => 1,
        ReelLampsMode.AlwaysOff => 0,
        _ => level,
    };
}

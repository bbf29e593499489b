namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

/// <summary>
/// Static lookup metadata only: no emulation state, no GUI wiring.
/// </summary>
public sealed class Pluto6CabinetLayout
{
    internal Pluto6CabinetLayout(CabinetProfile profile)
    {
        Profile = profile;
    }

    /// <summary>
    /// Each property reads through to the profile on every access, nothing is copied.
    /// </summary>
    public string BatteryPath => Profile.BatteryPath;

    public string Name => Profile.Name;

    public string RomSha256 => Profile.RomSha256;

    internal CabinetProfile Profile { get; }
}

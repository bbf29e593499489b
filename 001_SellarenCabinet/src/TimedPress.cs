namespace Sellaren.Cabinet;

/// <summary>
/// "Hold this button down at T+x for y cycles."
///
/// <para>Times are cabinet cycles, not step counts:
/// <see cref="StartCycles"/> is when the press begins and
/// <see cref="HoldCycles"/> how long the button stays down.</para>
/// </summary>
public sealed record TimedPress(
    int Input,
    long StartCycles,
    long HoldCycles,
    bool ColdStartOnly);

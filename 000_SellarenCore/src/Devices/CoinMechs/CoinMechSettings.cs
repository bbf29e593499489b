namespace Sellaren.Core.Devices.CoinMechs;

/// <summary>
/// A coin mech's timing, in device units (see <c>DeviceTiming</c>), and the
/// coins it accepts.
/// </summary>
/// <param name="ValidationUnits">How long a coin takes to be validated.</param>
/// <param name="PresenceUnits">How long a coin's line stays asserted.</param>
/// <param name="GapUnits">The least time between two coins.</param>
/// <param name="EnteringUnits">How long a coin takes to drop past the sensor.</param>
/// <param name="DenominationLeadUnits">How long the denomination lines lead the presence strobe.</param>
/// <param name="PulseTrainPence">The value of one pulse on a pulse-train mech; 0 for a parallel mech.</param>
/// <param name="QuantumCycles">The CPU cycles in one unit.</param>
/// <param name="Channels">The coins accepted, in the mech's order.</param>
public sealed record CoinMechSettings(
    long ValidationUnits,
    long PresenceUnits,
    long GapUnits,
    long EnteringUnits,
    long DenominationLeadUnits,
    int PulseTrainPence,
    long QuantumCycles,
    IReadOnlyList<CoinChannel> Channels);

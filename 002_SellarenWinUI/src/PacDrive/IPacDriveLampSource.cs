namespace Sellaren.WinUI.PacDrive;

/// <summary>
/// Where a PacDrive LED board reads a running machine's lamps: the board's sixteen outputs, each
/// lit by the lamp its slot names.
/// </summary>
public interface IPacDriveLampSource
{
    /// <summary>
    /// The outputs to light now: bit n for slot n, set when the lamp slot n names is lit. Null
    /// before the machine has shown a frame.
    /// </summary>
    ushort? OutputMask(IReadOnlyList<PacDriveLampId> slots);
}

namespace Sellaren.Core.Boards.Pluto6.Audio;

/// <summary>
/// Whether the board's sound can keep up: while the machine runs well under its clock, its
/// codec makes sound slower than the host plays it, and playing it only stutters.
/// </summary>
public sealed class AudioClockGate
{
    /// <summary>Below this share of full speed the sound is held back.</summary>
    private const double Falls = 0.85;

    /// <summary>At or above this share it plays again; the gap keeps it from chattering.</summary>
    private const double Recovers = 0.95;

    /// <summary>Whether the machine is running too slowly for its sound to be played.</summary>
    public bool Outrunning { get; private set; }

    /// <summary>Takes a new measure of speed, as a share of the board's own clock (1 is full speed).</summary>
    public void Update(double speedRatio)
        => Outrunning = Outrunning ? speedRatio < Recovers : speedRatio < Falls;
}

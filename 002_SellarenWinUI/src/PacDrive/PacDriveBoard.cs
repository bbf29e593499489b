// Stand-in for the Ultimarc PacDrive, the USB LED board whose sixteen outputs light a cabinet's
// buttons. No served package drives the board, so this board is always found, keeps the outputs
// the program last wrote, and drives no hardware.
namespace Sellaren.WinUI.PacDrive;

/// <summary>The PacDrive board's sixteen outputs, as the program last set them.</summary>
internal sealed class PacDriveBoard : IDisposable
{
    /// <summary>The board plugged into this computer, or null when none is.</summary>
    public static PacDriveBoard? Open() => new();

    /// <summary>The outputs now lit: bit n for output n.</summary>
    public ushort Outputs { get; private set; }

    /// <summary>Lights the outputs <paramref name="mask"/> names and darkens the rest; false when the board has gone.</summary>
    public bool Write(ushort mask)
    {
        Outputs = mask;
        return true;
    }

    public void Dispose() => Outputs = 0;
}

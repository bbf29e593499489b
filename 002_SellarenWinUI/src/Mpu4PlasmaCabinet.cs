using Sellaren.Layout;
using Sellaren.WinUI.PacDrive;
using Sellaren.WinUI.Rendering;

namespace Sellaren.WinUI;

/// <summary>
/// Board-host extension for the Plasma board. It drives no linked boards
/// and offers no PacDrive lamps; it only supplies the video screen visual.
/// </summary>
internal sealed class Mpu4PlasmaCabinet : IBoardHostExtension
{
    /// <summary>
    /// This board has no linked boards for the host to drive.
    /// </summary>
    public bool DrivesLinkedBoards => false;

    public bool SoundEnabled { get; set; } = true;

    /// <summary>
    /// There is nothing to attach, start or flush, so these are no-ops.
    /// </summary>
    public void Attach(IBoardHostServices host) { }
    public void Start() { }
    public void FlushSignals() { }

    public IPacDriveLampSource? CreatePacDriveSource() => null;

    /// <summary>
    /// Only video screen elements get a visual; every other layout element gets null.
    /// </summary>
    public IBoardVisual? CreateBoardVisual(LayoutElement element) =>
        element is VideoScreenElement video ? new VideoFrameVisual(video) : null;

    public void Dispose() { }
}

/// <summary>
/// Board-host extension for the video board, shaped like
/// <see cref="Mpu4PlasmaCabinet"/>.
/// </summary>
internal sealed class Mpu4VideoCabinet : IBoardHostExtension
{
    /// <summary>
    /// Same answers as the Plasma extension.
    /// </summary>
    public bool DrivesLinkedBoards => false;

    public bool SoundEnabled { get; set; } = true;

    public void Attach(IBoardHostServices host) { }
    public void Start() { }
    public void FlushSignals() { }

    public IPacDriveLampSource? CreatePacDriveSource() => null;

    public IBoardVisual? CreateBoardVisual(LayoutElement element) =>
        element is VideoScreenElement video ? new VideoFrameVisual(video) : null;

    public void Dispose() { }
}

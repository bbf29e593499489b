namespace Sellaren.WinUI.PacDrive;

/// <summary>
/// Lights a PacDrive LED board from a running machine: at each refresh it asks the machine's lamp
/// source which of the sixteen outputs are lit, and writes them to the board when they change.
/// Switched off, or disposed, it leaves the board dark.
/// </summary>
public sealed class PacDriveController : IDisposable
{
    private static readonly TimeSpan Refresh = TimeSpan.FromMilliseconds(20);

    private readonly IPacDriveLampSource _source;
    private readonly object _gate = new();
    private readonly Timer _timer;
    private PacDriveLampId[] _slots = [];
    private bool _enabled;
    private bool _disposed;
    private PacDriveBoard? _board;
    /// <summary>What the board shows now; null when nothing has been written since it was opened or remapped.</summary>
    private ushort? _written;

    public PacDriveController(IPacDriveLampSource source, PacDriveSettings settings)
    {
        ArgumentNullException.ThrowIfNull(source);
        _source = source;
        Apply(settings);
        _timer = new Timer(_ => Tick(), null, TimeSpan.Zero, Refresh);
    }

    /// <summary>Takes the settings' switch and mapping; the next refresh writes the board afresh.</summary>
    public void Apply(PacDriveSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_gate)
        {
            _slots = settings.NormalisedSlots();
            _enabled = settings.Enabled;
            _written = null;
            if (!_enabled) Release();
        }
    }

    /// <summary>One refresh: the outputs the machine lights now, written when they changed.</summary>
    internal void Tick()
    {
        lock (_gate)
        {
            // Before the machine's first frame the board keeps what it shows.
            if (_disposed || !_enabled || _source.OutputMask(_slots) is not { } mask || mask == _written) return;
            if (_board is null)
            {
                _board = PacDriveBoard.Open();
                PacDriveProbe.Log(_board is null ? "no PacDrive board found" : "PacDrive board opened");
                if (_board is null) return;
            }
            if (_board.Write(mask))
            {
                _written = mask;
                return;
            }
            PacDriveProbe.Log($"PacDrive write of 0x{mask:X4} failed; the board is let go");
            Release();
        }
    }

    /// <summary>Darkens and lets go of the board; the next refresh that has lamps to show opens it again.</summary>
    private void Release()
    {
        if (_board is null) return;
        _board.Write(0);
        _board.Dispose();
        _board = null;
        _written = null;
        PacDriveProbe.Log("PacDrive board released");
    }

    public void Dispose()
    {
        _timer.Dispose();
        lock (_gate)
        {
            _disposed = true;
            Release();
        }
    }
}

// Stand-in for the PacDrive LED board's driver: the board is a USB device whose vendor library
// this program does not carry. The controller does the real work up to the wire - it reads the
// machine's lamps through the source every refresh and works out the sixteen outputs - and keeps
// the outputs it would have sent, logging each change to the PacDrive log.
using Sellaren.WinUI.PacDrive;

namespace Sellaren.WinUI;

/// <summary>Drives a PacDrive LED board from a running machine's lamps, while the settings switch it on.</summary>
internal sealed class PacDriveController : IDisposable
{
    /// <summary>How often the outputs follow the lamps.</summary>
    private const int RefreshMs = 50;

    private readonly IPacDriveLampSource _source;
    private readonly Timer _timer;
    private readonly object _gate = new();
    private PacDriveLampId[] _slots = [];
    private bool _enabled;

    public PacDriveController(IPacDriveLampSource source, PacDriveSettings settings)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        Apply(settings);
        _timer = new Timer(_ => Refresh(), null, RefreshMs, RefreshMs);
    }

    /// <summary>The outputs last sent to the board; zero while it is switched off.</summary>
    public ushort Outputs { get; private set; }

    /// <summary>Takes the settings' switch and slot assignment.</summary>
    public void Apply(PacDriveSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_gate)
        {
            _enabled = settings.Enabled;
            _slots = settings.NormalisedSlots();
        }
        Refresh();
    }

    /// <summary>Sends the outputs the lamps call for now, when they differ from the last sent.</summary>
    private void Refresh()
    {
        lock (_gate)
        {
            var outputs = _enabled ? _source.OutputMask(_slots) ?? Outputs : (ushort)0;
            if (outputs == Outputs) return;
            Outputs = outputs;
            PacDriveProbe.Log($"outputs 0x{outputs:X4}");
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
        lock (_gate)
        {
            if (Outputs == 0) return;
            Outputs = 0;
            PacDriveProbe.Log("outputs 0x0000 (closed)");
        }
    }
}

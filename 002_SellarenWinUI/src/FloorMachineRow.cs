using System.ComponentModel;
using System.Runtime.CompilerServices;
using Sellaren.Core.Punters;

namespace Sellaren.WinUI;

/// <summary>
/// A live row of the floor's machine ledger, refreshed from each machine
/// status answer through <see cref="UpdateFrom"/>.
/// </summary>
public sealed class FloorMachineRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _inPlay;
    private long _lifetimeSpins;
    private long _coinsIn;
    private bool _withdrawn;
    private bool _inUse;
    private bool _canPlay;
    private string _playLabel = "Play this";
    private bool _drivable;
    private string? _notSeatedReason;

    /// <summary>
    /// A null board becomes an empty string. CanPlay starts equal to drivable until the first
    /// status answer.
    /// </summary>
    public FloorMachineRow(string name, bool drivable, string? board = null, string? notSeatedReason = null)
    {
        Name = name;
        _drivable = drivable;
        Board = board ?? "";
        _notSeatedReason = notSeatedReason;
        _canPlay = drivable;
    }

    public string Name { get; }

    /// <summary>
    /// Whether this client can drive the machine. Seeded by the constructor and
    /// cleared once a status answer reports a reason the machine is not seated.
    /// </summary>
    public bool Drivable
    {
        get => _drivable;
        // StatusText and RowOpacity both read this value, so a change raises them as well.
        private set
        {
            if (_drivable != value)
            {
                _drivable = value;
                Notify();
                Notify(nameof(StatusText));
                Notify(nameof(RowOpacity));
            }
        }
    }

    /// <summary>The board description for this machine, or blank.</summary>
    public string Board { get; }

    /// <summary>The raw not-seated note, kept so <see cref="Note"/> can match the status wording.</summary>
    public string? NotSeatedReason
    {
        get => _notSeatedReason;
        // Note is built from this value, so a change raises Note too.
        private set
        {
            if (_notSeatedReason != value)
            {
                _notSeatedReason = value;
                Notify();
                Notify(nameof(Note));
            }
        }
    }

    /// <summary>
    /// Board-led note, built from the not-seated reason when there is one.
    /// The board always leads.
    /// </summary>
    public string? Note => NotSeatedReason is { } reason
        ? Board.Length > 0 ? $"{Board}: not played, {reason}" : $"Not played: {reason}"
        : Board;

    public bool InPlay
    {
        get => _inPlay;
        private set
        {
            if (_inPlay != value)
            {
                _inPlay = value;
                Notify();
                Notify(nameof(StatusText));
            }
        }
    }

    public long LifetimeSpins
    {
        get => _lifetimeSpins;
        private set
        {
            if (_lifetimeSpins != value)
            {
                _lifetimeSpins = value;
                Notify();
                Notify(nameof(SpinsText));
            }
        }
    }

    public long CoinsIn
    {
        get => _coinsIn;
        private set
        {
            if (_coinsIn != value)
            {
                _coinsIn = value;
                Notify();
                Notify(nameof(CoinsText));
            }
        }
    }

    public bool Withdrawn
    {
        get => _withdrawn;
        private set
        {
            if (_withdrawn != value)
            {
                _withdrawn = value;
                Notify();
                Notify(nameof(StatusText));
            }
        }
    }

    /// <summary>True when someone else has this machine in use.</summary>
    public bool InUse
    {
        get => _inUse;
        private set
        {
            if (_inUse != value)
            {
                _inUse = value;
                Notify();
                Notify(nameof(StatusText));
            }
        }
    }

    /// <summary>True when the row's "Play this" button is enabled.</summary>
    public bool CanPlay
    {
        // Public setter. UpdateFrom recomputes this value on every answer and overwrites anything
        // set from outside.
        get => _canPlay;
        set
        {
            if (_canPlay != value)
            {
                _canPlay = value;
                Notify();
            }
        }
    }

    /// <summary>Button caption, "Play this" by default.</summary>
    public string PlayLabel
    {
        get => _playLabel;
        set
        {
            if (_playLabel != value)
            {
                _playLabel = value;
                Notify();
            }
        }
    }

    /// <summary>
    /// One calm word for the state of the machine right now. Read from
    /// <see cref="Withdrawn"/>, <see cref="Drivable"/>, <see cref="InUse"/> and
    /// <see cref="InPlay"/>, in that order of precedence.
    /// </summary>
    public string StatusText
    {
        // Earlier checks win. A withdrawn machine that is also in use and not seated still reads
        // "Taken".
        get
        {
            if (Withdrawn)
            {
                return "Taken";
            }

            if (!Drivable)
            {
                return "Not seated";
            }

            if (InUse)
            {
                return "In use";
            }

            return InPlay ? "In play" : "Idle";
        }
    }

    /// <summary>Human label for the numeric column; a dash while the count is zero.</summary>
    public string SpinsText => LifetimeSpins == 0 ? "-" : LifetimeSpins.ToString("N0");

    /// <summary>
    /// N0 uses the current culture's group separator. For example, 12345 shows as "12,345" under
    /// en-US.
    /// </summary>
    public string CoinsText => CoinsIn == 0 ? "-" : CoinsIn.ToString("N0");

    /// <summary>A greyed-out look for machines this client cannot drive.</summary>
    public double RowOpacity => Drivable ? 1.0 : 0.5;

    /// <summary>
    /// One status answer folded into the row.
    /// </summary>
    public void UpdateFrom(MachineStatus status)
    {
        // Each setter raises events only on a real change, so a repeated identical answer raises
        // nothing.
        InPlay = status.InPlay;
        LifetimeSpins = status.LifetimeSpins;
        CoinsIn = status.CoinsIn;
        Withdrawn = status.Withdrawn;
        InUse = status.InUse;
        // A reported not-seated reason takes the machine out of play for this client.
        if (status.NotSeatedReason is { } reason)
        {
            NotSeatedReason = reason;
            Drivable = false;
        }

        // Computed after Drivable has been updated, so a reason arriving in this same answer
        // already disables the button.
        CanPlay = Drivable && !status.Withdrawn && !status.InUse;
    }

    private void Notify([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

namespace Sellaren.Layout.Editing;

/// <summary>What a key press does to a chord being captured. <see cref="Pending"/> is <see cref="Ignored"/>
/// and <see cref="Ready"/> is <see cref="Accepted"/>.</summary>
public enum KeyChordCaptureOutcome
{
    /// <summary>A modifier alone: capture waits for the next press.</summary>
    Ignored,
    Cancelled,
    /// <summary>The chord belongs to the program.</summary>
    Reserved,
    /// <summary>Another control on the board has the chord.</summary>
    Conflict,
    Accepted,
    Pending = Ignored,
    Ready = Accepted,
}

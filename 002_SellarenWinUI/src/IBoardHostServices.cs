namespace Sellaren.WinUI;

/// <summary>What a <see cref="BoardHost"/> offers the extension it runs.</summary>
public interface IBoardHostServices
{
    /// <summary>The host itself, as the window sees it.</summary>
    EmulatorHost Host { get; }

    /// <summary>The lock the machine runs under.</summary>
    object SyncRoot { get; }

    /// <summary>Whether the machine is paused.</summary>
    bool Paused { get; }

    /// <summary>Whether the machine runs as fast as it can.</summary>
    bool EffectiveTurbo { get; }

    /// <summary>How the machine keeps up with real time.</summary>
    PaceMonitor Pace { get; }

    /// <summary>Runs a change on the machine's thread, under its lock, before the next slice.</summary>
    void Enqueue(Action apply);

    /// <summary>Makes another host's machine run from this host's stepper.</summary>
    void Adopt(EmulatorHost member);

    /// <summary>Tells the window the board's profile was edited.</summary>
    void RaiseBoardProfileEdited(BoardProfileEdit edit);

    /// <summary>Tells the window the board's program was edited.</summary>
    void RaiseBoardProgramEdited(BoardProgramEdit edit);

    /// <summary>Tells the window a section of the layout was edited.</summary>
    void RaiseBoardSectionEdited(BoardSectionEdit edit);
}

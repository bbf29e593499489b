namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

public interface IPluto6EngineHost
{
    bool Paused { get; }

    bool Fast { get; }

    bool KeepStateOnClose { get; }

    // True while the cabinet is saving on close. The save button checks this; a second click
    // during that window must do nothing.
    bool SaveSuppressed { get; }

    object SyncRoot { get; }

    void Enqueue(Action apply);

    // Whether the session clock is the box's own clock rather than this host's. Defaults to false
    // so hosts with nothing of the sort stay as they were.
    bool StepsOnBoardClock => false;
}

namespace Sellaren.WinUI;

/// <summary>One point the machine can be rolled back to, as a row of the rollback list shows it.</summary>
/// <typeparam name="T">The point itself: a battery snapshot or a save state.</typeparam>
internal interface IRollbackRow<out T>
{
    /// <summary>The point the row stands for.</summary>
    T Item { get; }

    /// <summary>The point's id in its folder.</summary>
    string Id { get; }

    /// <summary>The name the player gave it.</summary>
    string Name { get; }
}

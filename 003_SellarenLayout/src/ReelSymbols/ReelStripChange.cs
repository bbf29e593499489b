/*
 * Defines a closed set of reel strip edit commands as records, each holding only the slot indexes
 * or symbol names its edit needs.
 */
namespace Sellaren.Layout.ReelSymbols;

public abstract record ReelStripChange
{
    /// <summary>
    /// The private constructor lets only these nested records derive from this type, so they are
    /// the only cases a handler must match.
    /// </summary>
    private ReelStripChange() { }

    public sealed record Start() : ReelStripChange;
    public sealed record SetCount(int Count) : ReelStripChange;
    public sealed record SetSlot(int Slot, string Name) : ReelStripChange;
    public sealed record Move(int From, int To) : ReelStripChange;
    public sealed record Duplicate(int Slot) : ReelStripChange;
    public sealed record Insert(int Slot, string Name) : ReelStripChange;
    public sealed record Delete(int Slot) : ReelStripChange;
    public sealed record AddSymbol(string Name, bool EveryReel) : ReelStripChange;
    public sealed record RemoveSymbol(string Name) : ReelStripChange;
    public sealed record ResetToDetected() : ReelStripChange;
}

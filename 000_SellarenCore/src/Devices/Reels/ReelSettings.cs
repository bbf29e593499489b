namespace Sellaren.Core.Devices.Reels;

/// <summary>A stepper reel: its positions, how its coils drive it and where its index is.</summary>
/// <param name="PositionsPerRevolution">Steps in one turn.</param>
/// <param name="Phases">The coil patterns that turn it.</param>
/// <param name="Decode">How a position is read from the patterns.</param>
/// <param name="Index">Where its index opto sees the tab.</param>
/// <param name="InitialPhase">The phase it starts on, or null to take the first pattern driven.</param>
/// <param name="InitialPosition">The position it starts at.</param>
/// <param name="Jumps">What it does when its coils skip a phase.</param>
/// <param name="SymbolOffset">Positions the band is turned from the index; not stored with the fitment.</param>
public sealed record ReelSettings(
    int PositionsPerRevolution,
    ReelPhaseTable Phases,
    ReelDecode Decode,
    ReelIndexWindow Index,
    int? InitialPhase,
    int InitialPosition,
    ReelJumps Jumps,
    int SymbolOffset);

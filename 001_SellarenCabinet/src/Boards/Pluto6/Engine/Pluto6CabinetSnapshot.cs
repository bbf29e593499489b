using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Soak;

namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

/// <summary>
/// Immutable observable state published by the Pluto6 cabinet session.
/// </summary>
public sealed record Pluto6CabinetSnapshot(
    CabinetRunState State,
    bool BootComplete,
    string BootGate,
    long Instructions,
    long Cycles,
    double EmulatedMhz,
    uint ProgramCounter,
    long ReelFailureLoopCount,
    int HomedReelCount,
    int DrivenReelCount,
    IReadOnlyList<ReelSnapshot> Reels,
    IReadOnlyList<uint> LampRows,
    IReadOnlyDictionary<string, double> NamedLamps,
    IReadOnlyDictionary<string, bool> InputStates,
    string VfdText,
    string DisplayText,
    bool CoinAcceptorOk,
    bool HopperOk,
    byte CreditEventCounter,
    long CoinsAccepted,
    long CoinsRejected,
    long CoinsDispensed,
    bool Fast,
    bool Paused,
    CabinetAccountingSnapshot Stats,
    int? PacePercent,
    string? ErrorMessage)
{
    /// <summary>Stable input catalog supplied by the board logic.</summary>
    public IReadOnlyDictionary<string, CabinetInputDefinition> InputCatalog { get; init; } = CabinetInputCatalog.None;

    /// <summary>Named lamp aliases.</summary>
    public CabinetLampAliases LampAliases { get; init; } = default;

    /// <summary>Per-board operator status from the pluto6 master.</summary>
    public IReadOnlyList<BoardSnapshot> Boards { get; init; } = Array.Empty<BoardSnapshot>();

    /// <summary>Human-readable master link status.</summary>
    public string LinkNotice { get; init; }

    /// <summary>7-segment LED refresh values, one item per digit in display order.</summary>
    public IReadOnlyList<string> LedDigits { get; init; }

    /// <summary>Raw segment patterns in the same order as LedDigits.</summary>
    public IReadOnlyList<byte> LedSegments { get; init; }

    /// <summary>Joined LED digits for simple display bindings.</summary>
    [AllowNull]
    public string LedText => LedDigits is null ? null : string.Concat(LedDigits);
    /// <summary>Ordered video frames.</summary>
    public IReadOnlyList<CalypsoFrame> Video { get; init; } = Array.Empty<CalypsoFrame>();

    /// <summary>Master-board lifecycle and money counts before aggregate normalization.</summary>
    public CabinetAccountingSnapshot MasterStats { get; init; } = CabinetAccountingSnapshot.Empty;

    /// <summary>Aggregate cabinet money and protocol-error counts.</summary>
    public CabinetAggregateSnapshot Totals { get; init; } = CabinetAggregateSnapshot.Empty;

    /// <summary>Lifetime coin and outcome counters.</summary>
    public CabinetLifetimeStats Lifetime { get; init; } = new();
}

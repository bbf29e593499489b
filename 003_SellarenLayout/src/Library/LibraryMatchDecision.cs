namespace Sellaren.Layout.Library;

using System;
using System.Text.Json;
using Sellaren.Layout.Bundles;

/// <summary>One hit's answer: pinned to the set the operator chose, or ruled out.</summary>
public sealed record LibraryMatchDecision(
    string Subject,
    string SetName,
    MatchDecisionState State,
    DateTime DecidedUtc);

namespace Sellaren.Layout.Library.Transfer;

/// <summary>A decision as exported: its subject, the set, the state decided and when.</summary>
public sealed record ExportedDecision(string Subject, string SetName, string State, DateTime DecidedUtc);

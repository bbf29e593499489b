namespace Sellaren.Layout.Library;

/// <summary>What the operator decided about a catalogue set offered for a file.</summary>
public enum MatchDecisionState
{
    Confirmed,
    Rejected,
}

namespace Sellaren.Core.Devices.NoteValidators;

/// <summary>One note a validator accepts: the code it reports and the note's value in pence.</summary>
public sealed record NoteChannel(int Code, int Pence);

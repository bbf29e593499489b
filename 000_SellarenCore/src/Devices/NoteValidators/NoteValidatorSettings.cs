namespace Sellaren.Core.Devices.NoteValidators;

/// <summary>A note validator: the notes it accepts and how many its stacker holds.</summary>
public sealed record NoteValidatorSettings(IReadOnlyList<NoteChannel> Channels, int StackerCapacity);

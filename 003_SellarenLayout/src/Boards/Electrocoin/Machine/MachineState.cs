using System.Buffers.Binary;
using Sellaren.Core.State;

namespace Sellaren.Core.Boards.Electrocoin.State;

/// <summary>
/// A machine's state as a save state keeps it: the game ROM it ran, its DIP switches, its reels,
/// lamps and work RAM. A state is restored only onto a machine running the same ROM. Written
/// against the machine, so it sits in the Layout project under Core's namespace.
/// </summary>
public static class MachineState
{
    /// <summary>The format this build writes and reads.</summary>
    public const byte Version = 1;

    private static readonly byte[] Magic = "ECMS"u8.ToArray();

    public static byte[] Capture(Machine machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        var reels = machine.Peripherals.Reels;
        var lamps = machine.Peripherals.Lamps;
        var ram = machine.Nvram;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Magic);
        writer.Write(Version);
        writer.Write(Convert.FromHexString(machine.RomSha256));
        writer.Write(machine.DipSwitches.PackedValue);
        writer.Write((byte)reels.Count);
        foreach (var reel in reels) writer.Write(reel.Position);
        writer.Write((byte)lamps.Length);
        writer.Write(lamps);
        writer.Write(ram.Length);
        writer.Write(ram);
        writer.Flush();
        return stream.ToArray();
    }

    /// <exception cref="StateFormatException">The state is not one this build reads, or was captured on another ROM.</exception>
    public static void Restore(Machine machine, ReadOnlySpan<byte> state)
    {
        ArgumentNullException.ThrowIfNull(machine);
        if (state.Length < Magic.Length + 1 || !state[..Magic.Length].SequenceEqual(Magic))
            throw new StateFormatException("The file is not an Electrocoin machine state.");
        if (state[Magic.Length] != Version)
            throw new StateFormatException($"The state is in format {state[Magic.Length]}; this build reads format {Version}.");
        try
        {
            int at = Magic.Length + 1;
            if (!state.Slice(at, 32).SequenceEqual(Convert.FromHexString(machine.RomSha256)))
                throw new StateFormatException("The state was captured on another game ROM.");
            at += 32;
            byte dip = state[at++];
            int reels = state[at++];
            if (reels != machine.Peripherals.Reels.Count)
                throw new StateFormatException($"The state holds {reels} reels; this machine has {machine.Peripherals.Reels.Count}.");
            var positions = new int[reels];
            for (int i = 0; i < reels; i++, at += 4) positions[i] = BinaryPrimitives.ReadInt32LittleEndian(state[at..]);
            int lampBytes = state[at++];
            var lamps = state.Slice(at, lampBytes);
            at += lampBytes;
            int ramBytes = BinaryPrimitives.ReadInt32LittleEndian(state[at..]);
            at += 4;
            if (ramBytes != machine.Nvram.Length || at + ramBytes != state.Length)
                throw new StateFormatException("The state's memory does not match this machine's.");

            machine.DipSwitches.LoadByte(dip);
            for (int i = 0; i < reels; i++) machine.Peripherals.Reels[i].Position = positions[i];
            Array.Clear(machine.Peripherals.Lamps);
            lamps[..Math.Min(lamps.Length, machine.Peripherals.Lamps.Length)].CopyTo(machine.Peripherals.Lamps);
            machine.LoadNvram(state.Slice(at, ramBytes));
        }
        catch (ArgumentOutOfRangeException ex)
        {
            throw new StateFormatException("The state is cut short.", ex);
        }
    }
}

// Stand-in: a Pluto 6 machine's full state belongs to the emulation this project does not
// rebuild; these save and restore what the stand-in machine keeps - its clock, battery SRAM,
// input levels, EEPROM and the acceptor's peripheral memory - and refuse a state written for
// another program.
using Sellaren.Core.Boards.Pluto6.Soak;
using Sellaren.Core.State;

namespace Sellaren.Core.Boards.Pluto6.State
{
    /// <summary>A single board's whole state, to resume it where it stopped.</summary>
    public static class Pluto6SaveState
    {
        private const string Magic = "P6SS";
        private const int Version = 1;

        public static void Save(Pluto6Machine machine, Stream stream)
        {
            ArgumentNullException.ThrowIfNull(machine);
            using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);
            writer.Write(Magic);
            writer.Write(Version);
            writer.Write(machine.ImageSha256);
            writer.Write(machine.Cpu.Cycles);
            writer.Write(machine.Cpu.InstructionsExecuted);
            var sram = machine.Bus.ExportBatterySram();
            writer.Write(sram.Length);
            writer.Write(sram);
            for (var column = 0; column < machine.SwitchColumns; column++)
            {
                writer.Write(machine.Switches(column));
            }
        }

        /// <exception cref="StateFormatException">The state is not one of this program's.</exception>
        public static void Restore(Pluto6Machine machine, Stream stream)
        {
            ArgumentNullException.ThrowIfNull(machine);
            try
            {
                using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);
                if (reader.ReadString() != Magic || reader.ReadInt32() != Version)
                {
                    throw new StateFormatException("This is not a Pluto 6 save state this build can restore.");
                }

                if (!string.Equals(reader.ReadString(), machine.ImageSha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new StateFormatException("The save state was written by another program.");
                }

                var cycles = reader.ReadInt64();
                var instructions = reader.ReadInt64();
                var sram = reader.ReadBytes(reader.ReadInt32());
                var columns = reader.ReadBytes(machine.SwitchColumns);
                machine.Bus.LoadBatterySram(sram);
                (machine.Cpu.Cycles, machine.Cpu.InstructionsExecuted) = (cycles, instructions);
                for (var column = 0; column < columns.Length; column++)
                {
                    machine.SetSwitches(column, columns[column]);
                }
            }
            catch (Exception error) when (error is EndOfStreamException or IOException or ArgumentException)
            {
                throw new StateFormatException("The save state is cut short or damaged.", error);
            }
        }
    }

    /// <summary>The board EEPROM, kept beside the battery.</summary>
    public static class BoardEepromStore
    {
        public static string PathBeside(string batteryPath) => Path.ChangeExtension(batteryPath, ".eeprom");

        public static void Save(Pluto6Machine machine, Stream stream) => stream.Write(machine.Bus.Eeprom);

        /// <summary>Loads the EEPROM; false, and nothing loaded, for an image of the wrong size.</summary>
        public static bool TryRestore(Pluto6Machine machine, Stream stream)
        {
            var image = new byte[machine.Bus.Eeprom.Length + 1];
            var read = stream.ReadAtLeast(image, image.Length, throwOnEndOfStream: false);
            if (read != machine.Bus.Eeprom.Length)
            {
                return false;
            }

            image.AsSpan(0, read).CopyTo(machine.Bus.Eeprom);
            return true;
        }
    }

    /// <summary>The memory the board's peripherals keep over a power cycle, kept beside the battery.</summary>
    public static class PeripheralMemoryStore
    {
        public static string PathBeside(string batteryPath) => Path.ChangeExtension(batteryPath, ".peripherals");

        public static void Save(Pluto6Machine machine, Stream stream)
        {
            using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);
            var (counter, accepted, rejected, pence) = machine.Bus.Mbar.CoinAcceptor.Memory;
            writer.Write(counter);
            writer.Write(accepted);
            writer.Write(rejected);
            writer.Write(pence);
        }

        /// <summary>Loads the peripherals' memory; false, and nothing loaded, for one cut short.</summary>
        public static bool TryRestore(Pluto6Machine machine, Stream stream)
        {
            try
            {
                using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);
                machine.Bus.Mbar.CoinAcceptor.Memory = (reader.ReadByte(), reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt64());
                return true;
            }
            catch (EndOfStreamException)
            {
                return false;
            }
        }
    }

    /// <summary>The last games of a single board, each kept as a save state to rewind to.</summary>
    public sealed class Pluto6RewindBuffer
    {
        private readonly int _frames;
        private readonly long _bytes;
        private readonly LinkedList<(GameRewindFrame Frame, byte[] State)> _kept = new();
        private long _nextId = 1;

        /// <param name="frames">The most games kept.</param>
        /// <param name="bytes">The most state bytes kept, all games together.</param>
        public Pluto6RewindBuffer(int frames, long bytes)
        {
            _frames = frames;
            _bytes = bytes;
        }

        /// <summary>The games kept, the latest first.</summary>
        public IReadOnlyList<GameRewindFrame> FramesNewestFirst => [.. _kept.Select(kept => kept.Frame).Reverse()];

        public void Capture(Pluto6Machine machine, int gameNumber, DateTimeOffset capturedAt, long creditPence, long bankPence)
        {
            using var stream = new MemoryStream();
            Pluto6SaveState.Save(machine, stream);
            _kept.AddLast((new GameRewindFrame(_nextId++, gameNumber, capturedAt, creditPence, bankPence), stream.ToArray()));
            while (_kept.Count > _frames || (_kept.Count > 1 && _kept.Sum(kept => (long)kept.State.Length) > _bytes))
            {
                _kept.RemoveFirst();
            }
        }

        /// <summary>Puts the machine back to a kept game; the games after it are dropped.</summary>
        /// <exception cref="ArgumentException">No game of that id is kept.</exception>
        public GameRewindFrame Restore(Pluto6Machine machine, long frameId)
        {
            var node = _kept.First;
            while (node is not null && node.Value.Frame.Id != frameId)
            {
                node = node.Next;
            }

            if (node is null)
            {
                throw new ArgumentException("That game is no longer kept.", nameof(frameId));
            }

            Pluto6SaveState.Restore(machine, new MemoryStream(node.Value.State, writable: false));
            while (_kept.Last != node)
            {
                _kept.RemoveLast();
            }

            return node.Value.Frame;
        }

        public void Clear() => _kept.Clear();
    }
}

namespace Sellaren.Core.Boards.Pluto6.Soak
{
    /// <summary>
    /// A board's books as the cabinet keeps them: the coins its acceptor took and refused and its
    /// hopper paid since the session began. The program's money words and meters are not located,
    /// so games, stakes and winnings read zero.
    /// </summary>
    public sealed class CabinetAccounting
    {
        private readonly Pluto6Machine _machine;
        private (long Accepted, long Refused, long Dispensed, long Pence) _opening;
        private CabinetAccountingSnapshot _last = CabinetAccountingSnapshot.Empty;

        public CabinetAccounting(Pluto6Machine machine)
        {
            _machine = machine ?? throw new ArgumentNullException(nameof(machine));
            ClearSession();
        }

        public int GamesPlayed => _last.GamesPlayed;

        /// <summary>Reads the board's counts.</summary>
        public void Tick()
        {
            var acceptor = _machine.Bus.Mbar.CoinAcceptor;
            _last = CabinetAccountingSnapshot.Empty with
            {
                CoinsAccepted = acceptor.AcceptedInjectionCount - _opening.Accepted,
                CoinsRefused = acceptor.RejectedInjectionCount - _opening.Refused,
                CoinsDispensed = _machine.Bus.Mbar.HopperA.CoinsDispensed - _opening.Dispensed,
                CashInPence = acceptor.AcceptedPence - _opening.Pence,
            };
        }

        public CabinetAccountingSnapshot Capture() => _last;

        /// <summary>Starts the session's counts from where the board stands.</summary>
        public void ClearSession()
        {
            var acceptor = _machine.Bus.Mbar.CoinAcceptor;
            _opening = (acceptor.AcceptedInjectionCount, acceptor.RejectedInjectionCount,
                _machine.Bus.Mbar.HopperA.CoinsDispensed, acceptor.AcceptedPence);
            Tick();
        }
    }
}

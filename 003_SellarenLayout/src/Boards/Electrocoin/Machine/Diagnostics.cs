using System.Globalization;
using System.Text;
using Sellaren.Core.Boards.Electrocoin.Storage;
using Sellaren.Core.Reels;

namespace Sellaren.Core.Boards.Electrocoin.Scheduling
{
    /// <summary>
    /// The structured play log: a JSON line for each game, and one for each move of the bank
    /// outside a game. It is kept only where <c>SELLAREN_PLAY_STATS</c> names its file. Written
    /// against the machine, so it sits in the Layout project under Core's namespace.
    /// </summary>
    public sealed class PlayStatsLog : IDisposable
    {
        private readonly StreamWriter _writer;
        private int _lastBank = -1;

        private PlayStatsLog(StreamWriter writer) => _writer = writer;

        /// <summary>The log, or null where none is asked for or its file cannot be opened.</summary>
        public static PlayStatsLog? TryOpen(Machine machine, CabinetMeters meters)
        {
            ArgumentNullException.ThrowIfNull(machine);
            string? path = Environment.GetEnvironmentVariable("SELLAREN_PLAY_STATS");
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                var log = new PlayStatsLog(new StreamWriter(path, append: true, new UTF8Encoding(false)) { AutoFlush = true });
                log._writer.WriteLine($"{{\"event\":\"open\",\"profile\":\"{machine.Profile.Name}\",\"games\":{meters.GamesPlayed}}}");
                return log;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>Notes a move of the bank while no game is running.</summary>
        public void Sample(Machine machine, GeorgeRamMap cells)
        {
            if (cells.Bank == 0) return;
            int bank = machine.ReadMemory(cells.Bank) | (cells.BankIs16Bit ? machine.ReadMemory((ushort)(cells.Bank + 1)) << 8 : 0);
            bool spinning = cells.SpinTrigger != 0 && machine.ReadMemory(cells.SpinTrigger) == 0xFF;
            if (_lastBank >= 0 && bank != _lastBank && !spinning)
                _writer.WriteLine(string.Create(CultureInfo.InvariantCulture,
                    $"{{\"event\":\"bank\",\"ms\":{machine.ElapsedMs},\"from\":{_lastBank},\"to\":{bank}}}"));
            _lastBank = bank;
        }

        /// <summary>Writes a finished game.</summary>
        public void EmitGame(long emuMs, int games, bool georgeEngaged, int winLine, SymbolPlan symbols,
            ReelSymbol[] centre, int[] positions, int bankPence)
        {
            var names = string.Join(",", centre.Select(s => $"\"{symbols.CodeName(s)}\""));
            _writer.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"{{\"event\":\"game\",\"ms\":{emuMs},\"game\":{games},\"george\":{(georgeEngaged ? "true" : "false")},\"winLine\":{winLine},\"centre\":[{names}],\"positions\":[{string.Join(",", positions)}],\"bankPence\":{bankPence}}}"));
        }

        public void Dispose() => _writer.Dispose();
    }

    /// <summary>
    /// Dumps the machine's state when its program enters the alarm routine (and notes when it takes
    /// the bypass), from the CPU's fetch hook. Written against the machine, so it sits in the Layout
    /// project under Core's namespace.
    /// </summary>
    public sealed class PpAlarmDumper(Machine machine, Action<string> sink, ushort entryPc, ushort bypassPc)
    {
        private readonly Machine _machine = machine ?? throw new ArgumentNullException(nameof(machine));
        private readonly Action<string> _sink = sink ?? throw new ArgumentNullException(nameof(sink));

        /// <summary>How many times the alarm routine has been entered.</summary>
        public int Entries { get; private set; }

        /// <summary>Hooks the CPU's fetches, after any hook already there.</summary>
        public void Attach()
        {
            var previous = _machine.Cpu.M1Trace;
            _machine.Cpu.M1Trace = (pc, r, kind) =>
            {
                previous?.Invoke(pc, r, kind);
                if (pc == entryPc) Dump("alarm");
                else if (bypassPc != 0 && pc == bypassPc) Dump("bypass");
            };
        }

        private void Dump(string what)
        {
            if (what == "alarm") Entries++;
            var trace = string.Join(",", _machine.Cpu.CopyRecentPcs().Select(pc => $"\"0x{pc:X4}\""));
            _sink(string.Create(CultureInfo.InvariantCulture,
                $"{{\"event\":\"{what}\",\"ms\":{_machine.ElapsedMs},\"pc_trace\":[{trace}],\"dip\":\"0x{_machine.DipSwitches.PackedValue:X2}\"}}"));
        }
    }
}

namespace Sellaren.Core.Boards.Electrocoin.Storage
{
    /// <summary>
    /// Whether a club's nodes' battery files belong together: each is there and is a battery this
    /// build can read, and all were written within <see cref="Window"/> of each other, as a club
    /// saved at once writes them.
    /// </summary>
    public static class ClubBatteryCoherence
    {
        public static readonly TimeSpan Window = TimeSpan.FromMinutes(1);

        /// <summary>A line saying whether the files agree, and where they do not, why.</summary>
        public static string AssessFiles(IReadOnlyList<string> nodeBatteryPaths)
        {
            ArgumentNullException.ThrowIfNull(nodeBatteryPaths);
            if (nodeBatteryPaths.Count == 0) return "no batteries to compare";
            var written = new List<DateTimeOffset>();
            var problems = new List<string>();
            for (int node = 0; node < nodeBatteryPaths.Count; node++)
            {
                string path = nodeBatteryPaths[node];
                BatteryImageInfo info;
                try
                {
                    if (!File.Exists(path)) { problems.Add($"node {node} has no battery"); continue; }
                    info = CabinetBattery.Inspect(File.ReadAllBytes(path));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    problems.Add($"node {node}'s battery could not be read");
                    continue;
                }
                if (!info.IsBattery) problems.Add($"node {node}'s battery is not one");
                else if (info.IsNewerThanBuild) problems.Add($"node {node}'s battery is from a newer build");
                else if (info.WrittenAtUtc is { } at) written.Add(at);
            }
            if (written.Count > 1 && written.Max() - written.Min() > Window)
                problems.Add($"the batteries were saved {(written.Max() - written.Min()).TotalMinutes:0} minutes apart");
            return problems.Count == 0 ? $"{nodeBatteryPaths.Count} batteries agree" : string.Join("; ", problems);
        }
    }
}

namespace Sellaren.Core.Sound
{
    /// <summary>The cabinet's own sound set-up, laid on a board's sound hardware.</summary>
    public static class CabinetSound
    {
        /// <summary>The rate the cabinet plays board sound at.</summary>
        public const int SampleRate = 22_050;

        /// <summary>Sets a sound board to play at the cabinet's rate.</summary>
        public static void Apply(Boards.Electrocoin.Scheduling.SoundBoard board)
        {
            ArgumentNullException.ThrowIfNull(board);
            board.OutputRate = SampleRate;
        }
    }
}

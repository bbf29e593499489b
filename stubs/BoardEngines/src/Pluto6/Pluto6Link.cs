// Stand-in: a linked Pluto 6 cabinet - a master and its stations talking over the community
// link, and the community code a program carries for it - is part of the emulation this project
// does not rebuild. These keep the cabinet's shape honestly (which machines it holds, which seats
// are on the link, whether our own master sits in for a missing one) and run every machine on one
// clock; nothing passes between them. No program's community code is mined, so no dump carries it.
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Memory;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Core.Boards.Pluto6.Storage;

namespace Sellaren.Core.Boards.Pluto6
{
    /// <summary>The machines of one cabinet on its community link.</summary>
    public sealed class LinkedCabinet
    {
        private readonly List<Pluto6Machine> _machines = [];

        /// <summary>Every machine on the link, in the order they were added.</summary>
        public IReadOnlyList<Pluto6Machine> Machines => _machines;

        /// <summary>Puts a machine on the link.</summary>
        public Pluto6Machine Add(Pluto6Machine machine)
        {
            ArgumentNullException.ThrowIfNull(machine);
            _machines.Add(machine);
            return machine;
        }

        /// <summary>Seats our own master on the link for the seats given, where no master board was dumped.</summary>
        public StandInMaster SeatOurOwnMaster(IReadOnlyList<int> seats) => new(null, seats) { Seated = true };

        /// <summary>Watches the real master, ready to seat our own for the seats given should it fall mute.</summary>
        public StandInMaster WatchForAMuteMaster(Pluto6Machine master, IReadOnlyList<int> seats)
        {
            ArgumentNullException.ThrowIfNull(master);
            return new StandInMaster(master, seats);
        }
    }

    /// <summary>Runs a linked cabinet's machines slice by slice.</summary>
    public sealed class LinkedCabinetRunner : IDisposable
    {
        private readonly LinkedCabinet _cabinet;
        private readonly LinkedSliceTimings? _timings;
        private bool _disposed;

        /// <param name="threads">How many threads step the machines; null for one a machine, up to the processors there are.</param>
        public LinkedCabinetRunner(LinkedCabinet cabinet, LinkedSliceTimings? timings, int? threads)
        {
            _cabinet = cabinet ?? throw new ArgumentNullException(nameof(cabinet));
            _timings = timings;
            ThreadCount = Math.Max(1, threads ?? Math.Min(cabinet.Machines.Count, Environment.ProcessorCount));
        }

        public int ThreadCount { get; }

        /// <summary>Runs every machine for <paramref name="cycles"/> of its own clock.</summary>
        public void Run(long cycles)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var started = System.Diagnostics.Stopwatch.GetTimestamp();
            Parallel.ForEach(_cabinet.Machines, new ParallelOptions { MaxDegreeOfParallelism = ThreadCount },
                machine => machine.Run(cycles));
            _timings?.Record(System.Diagnostics.Stopwatch.GetElapsedTime(started));
        }

        public void Dispose() => _disposed = true;
    }

    /// <summary>Prepares a linked cabinet's master to come up without its operator.</summary>
    public static class LinkedMasterPreparation
    {
        /// <summary>
        /// Marks the master's clock as set, where its program's marker is located, and locks its
        /// service door where the cabinet's door rests on a closed circuit. True when the master
        /// needs nothing more to boot.
        /// </summary>
        public static bool PrepareForPowerCycle(Pluto6Machine master, bool doorRestsClosedCircuit)
        {
            ArgumentNullException.ThrowIfNull(master);
            var marker = CommissioningSequence.ClockSetMarkerFor(master.ImageSha256);
            if (marker - PlutoBus.SramBase < PlutoBus.SramBytes)
            {
                var sram = master.Bus.ExportBatterySram();
                sram[marker - PlutoBus.SramBase] = 1;
                master.Bus.LoadBatterySram(sram);
            }

            if (doorRestsClosedCircuit)
            {
                master.ScheduleDoorState(master.Cpu.Cycles, "serv-door", DoorState.Locked);
            }

            return true;
        }
    }

    /// <summary>A linked cabinet as one board: every machine runs on one clock and the graded station stands for it.</summary>
    public sealed class Pluto6LinkedBoard : StandInLinkBoard<Pluto6Machine>
    {
        public Pluto6LinkedBoard(LinkedCabinet cabinet, Pluto6Machine? master, IReadOnlyList<Pluto6Machine> stations,
            StandInMaster? standIn, bool parallel)
            : base([.. (master is null ? stations : stations.Prepend(master))], master is null ? 0 : 1)
        {
            Cabinet = cabinet ?? throw new ArgumentNullException(nameof(cabinet));
            Master = master;
            Stations = stations;
            StandIn = standIn;
            Parallel = parallel;
        }

        public LinkedCabinet Cabinet { get; }

        /// <summary>The master board; null where none was dumped and our own sits in.</summary>
        public Pluto6Machine? Master { get; }

        public IReadOnlyList<Pluto6Machine> Stations { get; }
        public StandInMaster? StandIn { get; }

        /// <summary>Whether the machines are to run side by side rather than one after another.</summary>
        public bool Parallel { get; }
    }

}

namespace Sellaren.Core.Boards.Pluto6.Devices
{
    /// <summary>Our own master on a link, sitting in for one never dumped or fallen mute.</summary>
    public sealed class StandInMaster
    {
        internal StandInMaster(Pluto6Machine? watched, IReadOnlyList<int> seats)
        {
            Watched = watched;
            Seats = [.. seats];
        }

        /// <summary>The real master watched for falling mute; null where there is none.</summary>
        public Pluto6Machine? Watched { get; }

        /// <summary>The link seats it answers for.</summary>
        public IReadOnlyList<int> Seats { get; }

        /// <summary>Whether our own master is on the link now.</summary>
        public bool Seated { get; internal set; }

        /// <summary>What the operator is told of it.</summary>
        public string Describe()
            => Seated
                ? $"SELLAREN's own master is seated on the link for {Seats.Count} station(s): the cabinet's master was never dumped or has fallen mute."
                : "The cabinet's own master runs the link.";
    }

    /// <summary>The code a program carries to seat itself on a community link, where it was found.</summary>
    public sealed record CommunityCode(uint Address);

    /// <summary>What a program's community code asks of its board: its serial wiring, and its bank.</summary>
    public sealed class CommunityFitment
    {
        private CommunityFitment(CabinetSerialWiring wiring, CommunityCode? mined)
        {
            Wiring = wiring;
            Mined = mined;
        }

        /// <summary>The serial wiring the board is built with.</summary>
        public CabinetSerialWiring Wiring { get; }

        /// <summary>The community code found in the program; null where none was.</summary>
        public CommunityCode? Mined { get; }

        /// <summary>Whether the program carries community code to seat on a link.</summary>
        public bool CarriesCommunityCode => Mined is not null;

        /// <summary>A single board's fitment: its ports idle.</summary>
        public static CommunityFitment For(S19Image image) => For(image, linked: false);

        /// <summary>A board's fitment; on a linked cabinet its first port is on the community link.</summary>
        public static CommunityFitment For(S19Image image, bool linked)
        {
            ArgumentNullException.ThrowIfNull(image);
            return new CommunityFitment(
                linked ? new CabinetSerialWiring(UartAttachment.CommunityLink, UartAttachment.None) : CabinetSerialWiring.Unwired,
                null);
        }

        /// <summary>A board's fitment for the part it plays.</summary>
        public static CommunityFitment For(S19Image image, ProgramRole role)
            => For(image, role is ProgramRole.Master or ProgramRole.Station);

        /// <summary>The link seat a station takes: its terminal, where no community code says otherwise.</summary>
        public static int SeatOnALink(CommunityCode? mined, int dilBits, int terminal) => terminal;

        /// <summary>The community bank a single board keeps beside its program.</summary>
        public CommunityBank Attach(Pluto6Machine machine) => new(machine);
    }

    /// <summary>A single board's community bank, kept on the board's clock.</summary>
    public sealed class CommunityBank
    {
        internal CommunityBank(Pluto6Machine machine) => Machine = machine ?? throw new ArgumentNullException(nameof(machine));

        public Pluto6Machine Machine { get; }

        /// <summary>The board cycles the bank has been kept through.</summary>
        public long Cycles { get; private set; }

        /// <summary>Keeps the bank through the cycles the board just ran.</summary>
        public void Advance(long cycles) => Cycles += Math.Max(0, cycles);
    }
}

namespace Sellaren.Core.Boards
{
    /// <summary>Notes how long a linked cabinet's slices take: their count, mean and longest, a line every interval.</summary>
    public sealed class LinkedSliceTimings
    {
        private readonly Action<string> _note;
        private readonly TimeSpan _every;
        private readonly System.Diagnostics.Stopwatch _since = System.Diagnostics.Stopwatch.StartNew();
        private long _slices;
        private TimeSpan _total;
        private TimeSpan _longest;

        public LinkedSliceTimings(Action<string> note, TimeSpan every)
        {
            _note = note ?? throw new ArgumentNullException(nameof(note));
            _every = every;
        }

        /// <summary>Counts one slice, noting the summary once the interval has passed.</summary>
        public void Record(TimeSpan slice)
        {
            lock (_since)
            {
                _slices++;
                _total += slice;
                _longest = slice > _longest ? slice : _longest;
                if (_since.Elapsed < _every)
                {
                    return;
                }

                _note($"linked slices: {_slices} in {_since.Elapsed.TotalSeconds:F1} s, mean {_total.TotalMilliseconds / _slices:F2} ms, longest {_longest.TotalMilliseconds:F2} ms");
                (_slices, _total, _longest) = (0, TimeSpan.Zero, TimeSpan.Zero);
                _since.Restart();
            }
        }
    }
}

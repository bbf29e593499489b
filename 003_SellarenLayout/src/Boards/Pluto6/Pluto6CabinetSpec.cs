using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sellaren.Core.Boards.Pluto6;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Memory;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Core.Boards.Pluto6.Storage;
namespace Sellaren.Layout.Boards.Pluto6;

using Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// A Pluto 6 cabinet resolved from a layout: its name, its master board and its stations.
/// </summary>
public sealed record Pluto6CabinetSpec(string Name, Pluto6BoardSpec Master, IReadOnlyList<Pluto6BoardSpec> Stations)
{
    /// <summary>Whether the cabinet has any stations.</summary>
    public bool Linked => Stations.Count > 0;

    /// <summary>Problems worth reporting that are not errors, such as a board running a different program.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Whether the layout declares no master board.
    /// </summary>
    public bool MasterWasNeverDumped => Master is null;

    /// <summary>
    /// <see cref="Master"/> when the cabinet has no stations, else the first station.
    /// </summary>
    public Pluto6BoardSpec Graded =>
        Linked
            ? Stations[0]
            : Master ?? throw new InvalidOperationException("A machine with no stations and no master is not a cabinet.");

    /// <summary>
    /// Resolves every binding in the manifest to an image on disk and a compact flash root, and works
    /// out which cabinet plugs each board needs.
    /// </summary>
    public static Pluto6CabinetSpec Resolve(LayoutManifest manifest, string bundlePath, string contentRoot = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // Stations are ordered by board number, so the lowest-numbered station is Stations[0] and
        // is the graded board, whatever the manifest order. Equal numbers keep their manifest
        // order.
        var stations = manifest.Roms
            .Where(binding => binding.Role == RomRole.Station)
            .OrderBy(binding => binding.Board)
            .ToArray();

        // A Game binding stands in as master when no Master binding is declared. A layout with
        // neither and no stations is refused.
        var master = manifest.Rom(RomRole.Master) ?? manifest.Rom(RomRole.Game);
        if (master is null && stations.Length == 0)
        {
            throw new InvalidDataException($"The layout '{manifest.Name}' declares no runnable ROM.");
        }

        // Paths are compared ignoring case, so bindings naming the same dump load it once and
        // share one image.
        var images = new Dictionary<string, S19Image>(StringComparer.OrdinalIgnoreCase);
        var host = manifest.HostBoard();
        var warnings = new List<string>();

        Pluto6BoardSpec Board(RomBinding binding) =>
            ResolveBoard(binding, manifest, bundlePath, contentRoot, images, host, warnings);

        // The master is resolved before the stations, so its error or warning comes first.
        var masterBoard = master is null ? null : Board(master);
        var stationBoards = stations.Select(Board).ToArray();

        return new Pluto6CabinetSpec(manifest.Name, masterBoard, stationBoards) { Warnings = warnings };
    }

    /// <summary>Binds one declared board to the image it dumped, the folder it reads, and its plugs.</summary>
    private static Pluto6BoardSpec ResolveBoard(
        RomBinding binding,
        LayoutManifest manifest,
        string bundlePath,
        string contentRoot,
        IDictionary<string, S19Image> images,
        RomBinding host,
        ICollection<string> warnings)
    {
        // A missing file throws, naming the binding's path rather than a resolved one.
        var romPath =
            RomResolver.ResolveFile(binding.Path, bundlePath, binding.Sha256, contentRoot)
            ?? throw new FileNotFoundException($"The layout '{manifest.Name}' references a ROM that is not here.", binding.Path);

        if (!DigestMatches(binding, romPath))
        {
            // Only the host board is refused on a mismatch; any other board is run as shipped,
            // with a warning.
            if (ReferenceEquals(binding, host))
            {
                throw new InvalidDataException($"The ROM at '{romPath}' is not the dump '{manifest.Name}' was built against.");
            }

            warnings.Add(
                $"Board {binding.Board} of '{manifest.Name}' runs a different program from the one the " +
                $"layout was built against ('{romPath}'); it is run as the layout ships it.");
        }

        if (!images.TryGetValue(romPath, out var image))
        {
            image = S19Image.Load(romPath);
            images[romPath] = image;
        }

        // The binding's own folder wins over the manifest's. When neither resolves, the folder
        // holding the ROM is used.
        var compactFlashRoot =
            RomResolver.ResolveDirectory(binding.CompactFlashPath ?? manifest.CompactFlashPath, bundlePath, contentRoot)
            ?? DeriveCompactFlashRoot(romPath);

        // Plugs are looked up by the loaded image's digest, not by the one the binding declares.
        return new Pluto6BoardSpec(
            binding.Board,
            binding.Role,
            image,
            compactFlashRoot,
            CabinetPlugs.RecordedForProgram(image.Sha256),
            binding.Fitment);
    }

    private static bool DigestMatches(RomBinding binding, string romPath)
    {
        var expected = binding.Sha256;
        // A binding with no declared digest has nothing to check, so it counts as a match.
        if (expected is null || expected.Length == 0)
        {
            return true;
        }

        using var stream = File.OpenRead(romPath);
        // Convert.ToHexString gives upper case, so the comparison ignores case and a lower-case
        // digest in the manifest still matches.
        return string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)), expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Guesses the compact flash root of a ROM: the folder holding it, or the application's own folder.
    /// </summary>
    private static string DeriveCompactFlashRoot(string romPath) =>
        Path.GetDirectoryName(romPath) ?? AppContext.BaseDirectory;

    /// <summary>
    /// Builds the linked cabinet: the master, if there is one, and every station on its own terminal.
    /// </summary>
    public Pluto6AssembledCabinet Assemble(ExecutionEngine engine = ExecutionEngine.Interpreter)
    {
        // A single board has no link to build, so only a cabinet with stations is assembled here.
        if (!Linked)
        {
            throw new InvalidOperationException($"'{Name}' is a single board, not a linked cabinet.");
        }

        var cabinet = new LinkedCabinet();
        Pluto6Machine masterRig = null;
        var masterBoard = Master;

        if (masterBoard is not null)
        {
            var wiring = CommunityFitment.For(masterBoard.Image, true).Wiring;

            masterRig = cabinet.Add(new Pluto6Machine(
                masterBoard.Image,
                masterBoard.CompactFlashRoot,
                FatFileSystemType.Fat16,
                true,
                false,
                null,
                masterBoard.Plugs,
                wiring.Uart1,
                masterBoard.Dils,
                wiring.Uart2,
                null,
                masterBoard.Strap,
                null,
                null,
                null,
                null,
                masterBoard.HeldLines,
                masterBoard.ReleasedLines)
            {
                Engine = engine,
            });

            LinkedMasterPreparation.PrepareForPowerCycle(masterRig, true);
        }

        var stationRigs = new List<Pluto6Machine>(Stations.Count);
        // This can hold fewer entries than there are stations, since only dumps carrying the
        // community code add one.
        var ownCarryCodes = new List<int>(Stations.Count);
        for (var index = 0; index < Stations.Count; index++)
        {
            var board = Stations[index];
            var communityFitment = CommunityFitment.For(board.Image, ProgramRole.Station);
            var wiring = communityFitment.Wiring;
            // Terminals count from one, so board 0 is terminal 1 and board 3 is terminal 4.
            var terminal = board.Board + 1;

            // A station with no recorded plugs gets the program fallback. The master is given its
            // plugs as they are.
            var rig = cabinet.Add(new Pluto6Machine(
                board.Image,
                board.CompactFlashRoot,
                FatFileSystemType.Fat16,
                true,
                false,
                null,
                board.Plugs ?? CabinetPlugs.ProgramFallback,
                wiring.Uart1,
                board.Dils,
                wiring.Uart2,
                null,
                board.Strap,
                terminal,
                null,
                null,
                null,
                board.HeldLines,
                board.ReleasedLines)
            {
                Engine = engine,
            });

            // The plug nibble comes from the same terminal number the machine was given, so the
            // two agree.
            rig.Bus.Fpga.TerminalIdPlugNibble = PlutoFpga.PlugNibbleForTerminal(terminal);
            stationRigs.Add(rig);

            // Only a dump that carries the community host code has a code to seat on the link.
            if (communityFitment.CarriesCommunityCode)
            {
                ownCarryCodes.Add(CommunityFitment.SeatOnALink(communityFitment.Mined, rig.Dils.ToBits(), terminal));
            }
        }

        // With no master board a stand-in master is seated; otherwise the master is watched for going mute.
        var ownMaster = masterRig is null
            ? cabinet.SeatOurOwnMaster(ownCarryCodes)
            : cabinet.WatchForAMuteMaster(masterRig, ownCarryCodes);

        // The service door opens at the master's current cycle count, and only when a real master
        // board exists.
        masterRig?.ScheduleDoorState(masterRig.Cpu.Cycles, "serv-door", DoorState.Open);
        return new Pluto6AssembledCabinet(cabinet, masterRig, stationRigs, ownMaster);
    }
}

/*
 * Maps a board family name to a factory that builds the EmulatorHost for a CabinetHostRequest.
 * Create checks its arguments, looks the name up in a frozen ordinal table and calls the factory
 * it finds. Most factories take the same path: they require request.Bundle, load that family's
 * board set from it, then pass the set and its program bytes to BoardHost.Create. A few hand the
 * loaded set to a cabinet class's own CreateHost instead. The two Mpu4 video-style families build
 * through CabinetPlatforms with a battery file and a build delegate. Mpu6 builds its set from
 * request.GameRom and request.ProfileJson rather than from the bundle.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using Sellaren.Cabinet;
using Sellaren.Layout.Boards.Adder5;
using Sellaren.Layout.Boards.Ace100;
using Sellaren.Layout.Boards.Mpu4;
using Sellaren.Layout.Boards.Mpu4Plasma;
using Sellaren.Layout.Boards.Mpu4Video;
using Sellaren.Layout.Boards.Mpu5;
using Sellaren.Layout.Boards.Mpu6;
using Sellaren.Layout.Boards.PclMaxi;
using Sellaren.Layout.Boards.Pluto5;
using Sellaren.Layout.Boards.Igts2000;
using Sellaren.Layout.Boards.Epoch;
using Sellaren.Layout.Boards.Marian;
using Sellaren.Layout.Boards.Splus;
using Sellaren.Layout.Boards.AceSys1;
using Sellaren.Layout.Boards.Astra;
using Sellaren.Layout.Boards.AceVideo;
using Sellaren.Layout.Boards.BlackBox;
using Sellaren.Layout.Boards.Electromech;
using Sellaren.Layout.Boards.Mach2000;
using Sellaren.Layout.Boards.Impact;
using Sellaren.Layout.Boards.M1Video;
using Sellaren.Layout.Boards.Mmm;
using Sellaren.Layout.Boards.Mps2;
using Sellaren.Layout.Boards.Mpu1;
using Sellaren.Layout.Boards.Mpu3;
using Sellaren.Layout.Boards.M1ab;
using Sellaren.Layout.Boards.Mpu2;
using Sellaren.Layout.Boards.Proconn;
using Sellaren.Layout.Boards.Phoenix2;
using Sellaren.Layout.Boards.Pyramid;
using Sellaren.Layout.Boards.Scorpion1;
using Sellaren.Layout.Boards.Scorpion2;
using Sellaren.Layout.Boards.Scorpion4;
using Sellaren.Layout.Boards.Scorpion5;
using Sellaren.Layout.Boards.Sys83;
using Sellaren.Layout.Boards.Sys85;
using Sellaren.Layout.Boards.Space;
using Sellaren.Layout.Boards.Sru;
using Sellaren.Layout.Boards.Sys80;
using Sellaren.Layout.Boards.SummitVideo;
using Sellaren.Layout.Boards.Sys5;
using Sellaren.Layout.Bundles;
using Sellaren.WinUI.Boards.AceVideo;
using Sellaren.WinUI.Boards.Adder5;
using Sellaren.WinUI.Boards.Electromech;

namespace Sellaren.WinUI;

/// <summary>
/// Turns a shell's <see cref="CabinetHostRequest"/> into the cabinet it runs - one place that names every
/// board there is, shared by all three launch modes, so no shell hard-codes "the Mpu6". The board family is
/// the bundle's own <c>emulator.board</c>; an unrecognised family is a failure the caller meets at launch,
/// not a fallback.
/// </summary>
public static class CabinetHosts
{
    /// <summary>
    /// Most factories below share this shape. The ?? throw runs before Load, so a request without a
    /// bundle fails with InvalidOperationException and Load is never called with null. The loaded
    /// set then goes to the three-argument BoardHost.Create together with the program the set
    /// exposes.
    /// </summary>
    private static EmulatorHost CreateMpu4(CabinetHostRequest request)
    {
        var set = Sellaren.Layout.Boards.Mpu4.Mpu4BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        // ProgramRom is passed as it stands, without the SelectMany flattening that CreateMpu5,
        // CreateMpu2 and CreateMpu3 apply to their own ProgramRom.
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    /// <summary>
    /// This has the same three steps as CreateMpu4. Each factory carries its own copy of the
    /// missing-bundle message, so changing that text means editing every copy.
    /// </summary>
    private static EmulatorHost CreatePclMaxi(CabinetHostRequest request)
    {
        var set = PclMaxiBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    /// <summary>
    /// Host construction is handed to AceVideoCabinet.CreateHost with the request and the loaded
    /// set. No program bytes are picked in this method, so what the board runs is decided by that
    /// call.
    /// </summary>
    private static EmulatorHost CreateAceVideo(CabinetHostRequest request)
    {
        var set = AceVideoBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return AceVideoCabinet.CreateHost(request, set);
    }

    /// <summary>
    /// This takes the platform route rather than the three-argument BoardHost.Create.
    /// CabinetPlatforms.For picks a platform for the loaded set, and BoardHost.Create receives that
    /// platform, a battery file name, the joined program and a delegate that builds the board.
    /// </summary>
    private static EmulatorHost CreateMpu4Video(CabinetHostRequest request)
    {
        var bundle = request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied.");
        var set = Mpu4VideoBoardSet.Load(bundle);
        var platform = CabinetPlatforms.For(set);

        // The battery file name comes from the set's Board value. For example, a Board of
        // "mpu4video" gives "battery-mpu4video.nvram", so sets with different Board values get
        // different battery files.
        return BoardHost.Create(request, platform,
            batteryFile: "battery-" + set.Board + ".nvram", program: set.ProgramJoined,
            build: (saved, _, _) =>
            {
                // Only the first of the delegate's three arguments, saved, is used, and it goes to
                // Boot. Boot must run before Wire, because Wire takes boot.Board from Boot's
                // result.
                var boot = platform.Boot(set, saved);
                // A new Mpu4VideoCabinet is constructed every time the delegate runs, so builds
                // never share a cabinet object.
                return new BoardHost.BoardBuild(boot, platform.Wire(set, boot.Board), new Mpu4VideoCabinet());
            });
    }

    /// <summary>
    /// This mirrors CreateMpu4Video step for step. Only the board set type and the cabinet object
    /// differ, and the battery file is again named "battery-" plus set.Board plus ".nvram".
    /// </summary>
    private static EmulatorHost CreateMpu4Plasma(CabinetHostRequest request)
    {
        var bundle = request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied.");
        var set = Mpu4PlasmaBoardSet.Load(bundle);
        var platform = CabinetPlatforms.For(set);

        return BoardHost.Create(request, platform,
            batteryFile: "battery-" + set.Board + ".nvram", program: set.ProgramJoined,
            build: (saved, _, _) =>
            {
                var boot = platform.Boot(set, saved);
                // As in the video variant, Boot's result feeds Wire, and a fresh Mpu4PlasmaCabinet
                // is made for each build.
                return new BoardHost.BoardBuild(boot, platform.Wire(set, boot.Board), new Mpu4PlasmaCabinet());
            });
    }

    private static EmulatorHost CreateMpu5(CabinetHostRequest request)
    {
        var set = Mpu5BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        // ProgramRom here is a sequence of pieces. SelectMany concatenates them in order and
        // ToArray copies the result into one new array. For example, pieces of 4 and 2 bytes give
        // a 6-element array with the first piece's bytes first.
        return BoardHost.Create(request, set, set.ProgramRom.SelectMany(f => f).ToArray());
    }

    private static EmulatorHost CreateMpu5Link(CabinetHostRequest request)
    {
        var set = Mpu5LinkBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        // The link set itself is what BoardHost.Create receives as the board set, but the program
        // comes from set.Seat. It is flattened the same way as in CreateMpu5.
        return BoardHost.Create(request, set, set.Seat.ProgramRom.SelectMany(f => f).ToArray());
    }

    private static EmulatorHost CreatePluto5(CabinetHostRequest request)
    {
        var set = Pluto5BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        // ProgramJoined is passed directly, with no concatenation in this method.
        return BoardHost.Create(request, set, set.ProgramJoined);
    }

    private static EmulatorHost CreateMps2(CabinetHostRequest request)
    {
        var set = Mps2BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    private static EmulatorHost CreateMpu2(CabinetHostRequest request)
    {
        var set = Mpu2BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        // Flattening is the same as in CreateMpu5: the pieces are joined in order, and a new array
        // is made on every call.
        return BoardHost.Create(request, set, set.ProgramRom.SelectMany(f => f).ToArray());
    }

    private static EmulatorHost CreateMpu3(CabinetHostRequest request)
    {
        var set = Mpu3BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        // Same flattening as CreateMpu2. An empty ProgramRom would yield an empty array rather
        // than an exception at this line.
        return BoardHost.Create(request, set, set.ProgramRom.SelectMany(f => f).ToArray());
    }

    private static EmulatorHost CreateSru(CabinetHostRequest request)
    {
        var set = SruBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    private static EmulatorHost CreateSys80(CabinetHostRequest request)
    {
        var set = Sys80BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    /// <summary>
    /// This uses ProgramJoined, like the other Scorpion factories except CreateScorpion4 and
    /// CreateScorpion4Link, which pass ProgramRom.
    /// </summary>
    private static EmulatorHost CreateScorpion1(CabinetHostRequest request)
    {
        var set = Scorpion1BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramJoined);
    }

    private static EmulatorHost CreateAdder5(CabinetHostRequest request)
    {
        var set = Adder5BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        // As with AceVideo, the host is built by the cabinet class, so BoardHost.Create is not
        // called from this method.
        return Adder5Cabinet.CreateHost(request, set);
    }

    private static EmulatorHost CreateScorpion5(CabinetHostRequest request)
    {
        var set = Scorpion5BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramJoined);
    }

    private static EmulatorHost CreateScorpion2(CabinetHostRequest request)
    {
        var set = Scorpion2BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramJoined);
    }

    private static EmulatorHost CreateSys85(CabinetHostRequest request)
    {
        var set = Sys85BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramJoined);
    }

    private static EmulatorHost CreatePhoenix2(CabinetHostRequest request)
    {
        var set = Phoenix2BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    private static EmulatorHost CreatePyramid(CabinetHostRequest request)
    {
        var set = PyramidBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    private static EmulatorHost CreateElectromech(CabinetHostRequest request)
    {
        // This message speaks of a circuit rather than ROMs. The check itself is the same null
        // test on request.Bundle as in the other factories.
        var set = ElectromechBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the circuit and its profile.json; no bundle was supplied."));
        // The loaded set is handed to ElectromechCabinet.CreateHost, and this factory selects no
        // program bytes.
        return ElectromechCabinet.CreateHost(request, set);
    }

    private static EmulatorHost CreateBlackBox(CabinetHostRequest request)
    {
        var set = BlackBoxBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    private static EmulatorHost CreateMpu1(CabinetHostRequest request)
    {
        var set = Mpu1BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    private static EmulatorHost CreateMarian(CabinetHostRequest request)
    {
        var set = MarianBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    private static EmulatorHost CreateSplus(CabinetHostRequest request)
    {
        var set = SplusBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramJoined);
    }

    private static EmulatorHost CreateEpoch(CabinetHostRequest request)
    {
        var set = EpochBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    private static EmulatorHost CreateIgts2000(CabinetHostRequest request)
    {
        var set = Igts2000BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramJoined);
    }

    private static EmulatorHost CreateAce100(CabinetHostRequest request)
    {
        var set = Ace100BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    private static EmulatorHost CreateSummitVideo(CabinetHostRequest request)
    {
        var set = SummitVideoBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    private static EmulatorHost CreateM1Video(CabinetHostRequest request)
    {
        var set = M1VideoBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    private static EmulatorHost CreateMmm(CabinetHostRequest request)
    {
        var set = MmmBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    /// <summary>
    /// This is registered under the key "mach2000e". It loads Mach2000RevolutionBoardSet and passes
    /// ProgramJoined, while "mach2000" loads Mach2000BoardSet and passes ProgramRom.
    /// </summary>
    private static EmulatorHost CreateMach2000Revolution(CabinetHostRequest request)
    {
        var set = Mach2000RevolutionBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramJoined);
    }

    private static EmulatorHost CreateMach2000(CabinetHostRequest request)
    {
        var set = Mach2000BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    private static EmulatorHost CreateImpact(CabinetHostRequest request)
    {
        var set = ImpactBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        // Impact and Sys5 hand over ProgramImage, not ProgramRom or ProgramJoined.
        return BoardHost.Create(request, set, set.ProgramImage);
    }

    private static EmulatorHost CreateSys5(CabinetHostRequest request)
    {
        var set = Sys5BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramImage);
    }

    private static EmulatorHost CreateSpace(CabinetHostRequest request)
    {
        var set = SpaceBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    private static EmulatorHost CreateAceSys1(CabinetHostRequest request)
    {
        var set = AceSys1BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    private static EmulatorHost CreateProconn(CabinetHostRequest request)
    {
        var set = ProconnBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    private static EmulatorHost CreateSys83(CabinetHostRequest request)
    {
        var set = Sys83BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramJoined);
    }

    private static EmulatorHost CreateM1ab(CabinetHostRequest request)
    {
        var set = M1abBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramJoined);
    }

    private static EmulatorHost CreateScorpion4(CabinetHostRequest request)
    {
        var set = Scorpion4BoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    private static EmulatorHost CreateScorpion4Link(CabinetHostRequest request)
    {
        var set = Scorpion4LinkBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        // The program is taken from set.Seat as in CreateMpu5Link, but here Seat.ProgramRom is
        // passed without SelectMany.
        return BoardHost.Create(request, set, set.Seat.ProgramRom);
    }

    private static EmulatorHost CreateAstra(CabinetHostRequest request)
    {
        var set = AstraBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        return BoardHost.Create(request, set, set.ProgramRom);
    }

    private static EmulatorHost CreateAstraLink(CabinetHostRequest request)
    {
        var set = AstraLinkBoardSet.Load(request.Bundle ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries the ROMs and their profile.json; no bundle was supplied."));
        // Same shape as CreateScorpion4Link: the link set is the board set and the program comes
        // from its Seat.
        return BoardHost.Create(request, set, set.Seat.ProgramRom);
    }

    /// <summary>
    /// Unlike the other local factories, this never reads request.Bundle. It needs request.GameRom,
    /// and a null there throws InvalidOperationException even though the message mentions the
    /// bundle.
    /// </summary>
    private static EmulatorHost CreateMpu6(CabinetHostRequest request)
    {
        var image = request.GameRom ?? throw new InvalidOperationException(
            "SELLAREN needs a layout bundle that carries a ROM and its profile.json; no bundle ROM was supplied.");
        var settings = Mpu6Settings.Parse(request.ProfileJson);
        // When the parsed settings carry no RomName, the set is named "mpu6". The same image also
        // becomes the program passed on the next line.
        var bundle = Mpu6BoardSet.FromImage(settings.RomName ?? "mpu6", image, settings);
        return BoardHost.Create(request, bundle, image);
    }

    /// <summary>
    /// Keys are compared with StringComparer.Ordinal, so lookup is case-sensitive and
    /// culture-independent: "Mpu4" finds nothing and ends in UnsupportedBoardException. The table
    /// is built once when the class initialises and cannot change afterwards. Because the
    /// initialiser uses the indexer, a repeated key would overwrite the earlier entry rather than
    /// throw. "electrocoin" and "pluto6" point straight at cabinet CreateHost methods, so none of
    /// this file's bundle checks run for them.
    /// </summary>
    private static readonly FrozenDictionary<string, Func<CabinetHostRequest, EmulatorHost>> Factories =
        new Dictionary<string, Func<CabinetHostRequest, EmulatorHost>>(StringComparer.Ordinal)
        {
            ["electrocoin"] = ElectrocoinCabinet.CreateHost,
            ["mpu6"] = CreateMpu6,
            ["pluto6"] = Pluto6Cabinet.CreateHost,
            ["mpu4"] = CreateMpu4,
            ["mpu4video"] = CreateMpu4Video,
            ["mpu4plasma"] = CreateMpu4Plasma,
            ["mpu5"] = CreateMpu5,
            ["mpu5-link"] = CreateMpu5Link,
            ["pluto5"] = CreatePluto5,
            ["mps2"] = CreateMps2,
            ["mpu2"] = CreateMpu2,
            ["mpu3"] = CreateMpu3,
            ["sru"] = CreateSru,
            ["sys80"] = CreateSys80,
            ["scorpion1"] = CreateScorpion1,
            ["scorpion2"] = CreateScorpion2,
            ["scorpion5"] = CreateScorpion5,
            ["adder5"] = CreateAdder5,
            ["sys85"] = CreateSys85,
            ["impact"] = CreateImpact,
            ["sys5"] = CreateSys5,
            ["space"] = CreateSpace,
            ["acesys1"] = CreateAceSys1,
            ["acevideo"] = CreateAceVideo,
            ["proconn"] = CreateProconn,
            ["sys83"] = CreateSys83,
            ["m1ab"] = CreateM1ab,
            ["scorpion4"] = CreateScorpion4,
            ["scorpion4-link"] = CreateScorpion4Link,
            ["astra"] = CreateAstra,
            ["astra-link"] = CreateAstraLink,
            ["mach2000"] = CreateMach2000,
            ["mach2000e"] = CreateMach2000Revolution,
            ["pyramid"] = CreatePyramid,
            ["blackbox"] = CreateBlackBox,
            ["mpu1"] = CreateMpu1,
            ["electromech"] = CreateElectromech,
            ["phoenix2"] = CreatePhoenix2,
            ["pclmaxi"] = CreatePclMaxi,
            ["igtsplus"] = CreateSplus,
            ["epoch"] = CreateEpoch,
            ["igts2000"] = CreateIgts2000,
            ["ace100"] = CreateAce100,
            ["summitvideo"] = CreateSummitVideo,
            ["m1video"] = CreateM1Video,
            ["mmm"] = CreateMmm,
            ["marian"] = CreateMarian,
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Creates the host for <paramref name="board"/>. Throws <see cref="UnsupportedBoardException"/> when
    /// this build carries no cabinet for the family - an honest failure, never a silent fallback.
    /// </summary>
    public static EmulatorHost Create(string board, CabinetHostRequest request)
    {
        // A null board is rejected here with ArgumentNullException before it reaches the table
        // lookup.
        ArgumentNullException.ThrowIfNull(board);
        // The factories in this file read request.Bundle or request.GameRom at once. Without this
        // check, a null request would surface as a NullReferenceException inside whichever factory
        // was picked.
        ArgumentNullException.ThrowIfNull(request);

        // TryGetValue turns a miss into a branch rather than a KeyNotFoundException. For example,
        // asking for "mpu7" reaches the throw below with 'mpu7' in the message.
        if (!Factories.TryGetValue(board, out var factory))
        {
            throw new UnsupportedBoardException(
                $"The layout is for board '{board}', which this build has no cabinet host for.");
        }

        // Create does not catch anything, so exceptions from the factory reach the caller
        // unchanged, such as the InvalidOperationException for a missing bundle or ROM.
        return factory(request);
    }
}

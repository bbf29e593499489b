using System.Security.Cryptography;
using Sellaren.Cabinet;
using Sellaren.Core.Storage;
using Sellaren.Layout.Bundles;

namespace Sellaren.WinUI;

/// <summary>
/// The host of a machine booted and wired by its cabinet platform, with the board family's
/// extension when it has one. It claims the machine's battery as it is built: where another
/// cabinet holds the file, the machine plays a copy that is never saved.
/// </summary>
public sealed class BoardHost : EmulatorHost, IBoardHostServices
{
    /// <summary>What a build hands the host: the booted board, its wiring, and the family's extension.</summary>
    public sealed record BoardBuild(CabinetBoot Boot, CabinetWiring Wiring, IBoardHostExtension? Extension);

    private BoardHost(CabinetHostRequest request, ICabinetPlatform platform, BoardBuild build, byte[] program,
        string romSha, string batteryPath, bool scratch)
        : base(platform, build.Boot, build.Wiring, build.Extension, request.Bundle?.Manifest, program, romSha,
            batteryPath, scratch, request.LoadBattery)
    {
        build.Extension?.Attach(this);
    }

    /// <summary>The board family's extension, when it has one.</summary>
    public IBoardHostExtension? Extension => BoardExtension;

    /// <summary>Builds the host of a loaded set, booted and wired by the set's own platform.</summary>
    public static BoardHost Create(CabinetHostRequest request, IBoardSet set, byte[] program)
    {
        ArgumentNullException.ThrowIfNull(set);
        var platform = CabinetPlatforms.For(set);
        return Create(request, platform, "battery-" + set.Board + ".nvram", program, (saved, _, _) => Build(platform, set, saved));
    }

    /// <summary>
    /// Builds a host: claims the battery (a file named <paramref name="batteryFile"/> in the data
    /// folder where the request names none), reads what it saved, and has <paramref name="build"/>
    /// boot and wire the machine over it and the files the machine may keep beside it.
    /// </summary>
    public static BoardHost Create(CabinetHostRequest request, ICabinetPlatform platform, string batteryFile, byte[] program,
        Func<byte[]?, string, ICabinetFileStore, BoardBuild> build, string? romSha = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(platform);
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(build);
        var batteryPath = request.BatteryPath ?? SellarenStorage.BatteryPath(batteryFile);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(batteryPath))!);
        var owned = BatteryLock.TryAcquire(batteryPath);
        var saved = request.LoadBattery ? ReadBattery(batteryPath) : null;
        ICabinetFileStore files = owned ? new DiskCabinetFileStore() : new MemoryCabinetFileStore();
        if (!owned && saved is not null) files.Write(batteryPath, saved);
        try
        {
            var made = build(saved, batteryPath, files);
            if (request.LoadBattery) made.Wiring.Battery.LoadCompanions(batteryPath);
            return new BoardHost(request, platform, made, program,
                romSha ?? Convert.ToHexString(SHA256.HashData(program)).ToLowerInvariant(), batteryPath, !owned);
        }
        catch
        {
            if (owned) BatteryLock.Release(batteryPath);
            throw;
        }
    }

    /// <summary>Boots and wires a set; a platform that boots no board of its own wires one the set makes and hands it the battery.</summary>
    private static BoardBuild Build(ICabinetPlatform platform, IBoardSet set, byte[]? saved)
    {
        try
        {
            var boot = platform.Boot(set, saved, SampleRate);
            return new BoardBuild(boot, platform.Wire(set, boot.Board), null);
        }
        catch (NotSupportedException)
        {
            var board = set.CreateBoard();
            var wiring = platform.Wire(set, board);
            var refusal = saved is null ? null : wiring.Battery.Restore(saved);
            return new BoardBuild(new CabinetBoot(board, saved is not null && refusal is null, refusal), wiring, null);
        }
    }

    /// <summary>The battery's saved image, or null where there is none to read.</summary>
    private static byte[]? ReadBattery(string path)
    {
        try
        {
            return File.Exists(path) && File.ReadAllBytes(path) is { Length: > 0 } bytes ? bytes : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    EmulatorHost IBoardHostServices.Host => this;

    void IBoardHostServices.Adopt(EmulatorHost member) => AdoptMember(member);

    void IBoardHostServices.RaiseBoardProfileEdited(BoardProfileEdit edit) => RaiseBoardProfileEdited(edit);

    void IBoardHostServices.RaiseBoardProgramEdited(BoardProgramEdit edit) => RaiseBoardProgramEdited(edit);

    void IBoardHostServices.RaiseBoardSectionEdited(BoardSectionEdit edit) => RaiseBoardSectionEdited(edit);
}

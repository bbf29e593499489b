/*
 * Checks board rules on small hand-built inputs: byte arrays read as money or stakes, switch and
 * RAM-cell texts, ledgers, a seated MPU2 player, fitments and device manifests. Each test builds
 * its data in memory and asserts only the values or exceptions that the rule produces.
 */
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mpu2;
using Sellaren.Core.Boards.Mpu4;
using Sellaren.Core.Boards.Mpu6;
using Sellaren.Core.Boards.Scorpion4;
using Sellaren.Core.Boards.Sys85;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Mpu2;
using Sellaren.Layout.Bundles;
using Xunit;

namespace Sellaren.Tests.Boards;

public class BoardRulesTests
{
    [Fact]
    public void MoneyCellsReadTheirOrderCodingAndUnits()
    {
        // The money tests all read this one array at different offsets: the System 85 cell's 125
        // units times its 10 give 1250; both MPU4 cells read 10 and weigh it by 1 and 2, giving
        // 30; byte 3 (0x0A, 10) halves to 5, and the cell at index 5 wants two bytes where only
        // one is left.
        byte[] ram = [0x25, 0x01, 0x00, 0x0A, 0x00, 0x30];

        // System 85 money is BCD, low byte first: 25 01 is 125 units.
        Assert.Equal(1250, AutoplayRamCell.Sum([new AutoplayRamCell(0, 10, 2, true)], ram));
        // MPU4 counters are binary, high byte first: 00 0A is 10.
        Assert.Equal(30, Mpu4RamCell.Sum([new Mpu4RamCell(2, 2, 1), new Mpu4RamCell(2, 2, 2)], ram));
        // A money profile's half-penny counter halves; a cell past the memory reads nothing.
        Assert.Equal(5L, MoneyCell.Sum([new MoneyCell(3, 1, 1, false, false, 2), new MoneyCell(5, 2, 1, false, false, 0)], ram));
    }

    [Fact]
    public void SwitchTextsAreReadOrRefused()
    {
        // The expected 27 is 3 × 8 + 3: column 3 and the bit that mask 0x08 sets.
        var roll = Mpu4Switch.Parse("3:08");
        Assert.Equal(27, roll.Input);
        // A bad switch text throws FormatException, while a bad RAM-cell text throws
        // InvalidDataException, so callers catch different types.
        Assert.Throws<FormatException>(() => Mpu4Switch.Parse("9:08"));
        Assert.Equal(new Mpu6RamCell(0x1A2B, 2), Mpu6RamCell.Parse("0x1A2B:2"));
        Assert.Throws<InvalidDataException>(() => Mpu6RamCell.Parse("credit"));
    }

    [Fact]
    public void BooksBalanceAgainstTheOpeningMoney()
    {
        // 100p in, 20p staked and 50p won leaves 130p on a machine that opened with nothing.
        var balanced = new AutoplayLedger(1, 100, 20, 50, 0, 0, 80, 50);
        Assert.Equal(0, balanced.Residual(0));
        // Lowering the bank from 50 to 40 moves the residual by the same 10 pence.
        Assert.Equal(-10, (balanced with { BankPence = 40 }).Residual(0));
    }

    [Fact]
    public void AccountingKeepsTheLastGamesStake()
    {
        var accounting = new Scorpion4Accounting(new Scorpion4AccountingMap { Wagered = [new Scorpion4RamCell(0, 2, 10)] });
        // The cell reads two bytes, high first, weighted by 10: 00 02 is 20p, then 00 07 is 70p,
        // so the last stake is 70 − 20 = 50.
        byte[] ram = [0x00, 0x02];
        accounting.Observe(ram);
        ram[1] = 0x07;
        var reading = accounting.Observe(ram);
        Assert.Equal(70, reading.WageredPence);
        Assert.Equal(50, reading.LastStakePence);
    }

    [Fact]
    public void SeatedPlayerBuysItsGameThenPlaysUntilTheLimit()
    {
        var configuration = new Mpu2Configuration
        {
            ProgramRom = [new byte[16]],
            Coins = [(0, 10)],
        };
        // The fitment is derived from the same configuration the board is built with.
        var board = new Mpu2Board(configuration with { Fitment = Sellaren.Core.Boards.Mpu2.Binding.Mpu2Fitment.Default(configuration) });
        var map = new Mpu2AutoplayMap
        {
            Credit = [new AutoplayRamCell(0x20, 1, 1)],
            Start = 8,
            Coins = [(1, 10)],
            PriceOfPlayPence = 10,
        };
        var seat = Mpu2Autoplay.Seat(board, map, 7);
        // A limit of one game makes the seat disengage on the tick after its first game.
        seat.StopAfterGames = 1;
        seat.Engage();

        // With no credit the player's first step is a coin, which the mech accepts.
        seat.Tick();
        Assert.Equal(10, seat.Account!.Ledger.CoinsAcceptedPence);

        // Credit on the machine: the player presses start and lets go on its next step.
        board.Ram[0x20] = 10;
        // The eight-tick cap keeps the test from hanging if a game is never counted.
        for (var i = 0; i < 8 && seat.GamesPlayed == 0; i++) seat.Tick();
        Assert.Equal(1, seat.GamesPlayed);
        seat.Tick();
        Assert.False(seat.IsEngaged);
        // Start input 8 is column 1, bit 0 (1 × 8 + 0), so this checks that start was let go.
        Assert.Equal(0, board.Switches(1) & 0x01);
    }

    [Fact]
    public void FitmentsAreBuiltFromTheConfiguration()
    {
        var fitment = Sellaren.Core.Boards.Sys85.Binding.Sys85Fitment.Default(new Sys85Configuration
        {
            ProgramRom = [new byte[1]],
            Reels = 3,
            SlidePence = [20, 100],
        });

        // Three reels are configured, giving three reel devices, and each slide value becomes one
        // hopper with that coin value.
        Assert.Equal(3, fitment.OfKind(DeviceKind.Reel).Count());
        Assert.Equal([20, 100], fitment.OfKind(DeviceKind.Hopper).Select(h => ((Sellaren.Core.Devices.Hoppers.HopperSettings)h.Settings).PencePerCoin));
        Assert.NotNull(fitment.First(DeviceKind.CoinMech));
    }

    [Fact]
    public void Sys85HoldButtonsDriveTheHoldInputs()
    {
        Assert.True(Sellaren.Layout.Boards.Sys85.Sys85Panel.TryGetInput(Sellaren.Core.Buttons.CabinetButton.Hold1, out var hold1));
        Assert.True(Sellaren.Layout.Boards.Sys85.Sys85Panel.TryGetInput(Sellaren.Core.Buttons.CabinetButton.Hold2, out var hold2));
        // Hold 1 and Hold 2 are bits 1 and 2 of column 1, inputs 9 and 10.
        Assert.Equal((1 * 8 + 1, 1 * 8 + 2), (hold1, hold2));
    }

    [Fact]
    public void AFitmentTheBoardCannotCarryIsRefused()
    {
        var devices = Mpu2DeviceCatalogue.Instance.DefaultFitment(null!).Devices;
        var manifest = new LayoutManifest { Board = "mpu2", DevicesForJson = devices };
        // The catalogue's own default fitment resolves unchanged, keeping every device.
        Assert.Equal(devices.Count, DeviceCatalogues.Resolve(manifest, null)!.Devices.Count);

        // A display the MPU2 has no place for, a second device on a socket already taken, and
        // devices on a board with no catalogue.
        var display = manifest with { DevicesForJson = [.. devices.SkipLast(1), devices[^1] with { Kind = DeviceKind.SegmentDisplay }] };
        Assert.Contains("cannot carry", Assert.Throws<InvalidDataException>(() => DeviceCatalogues.Resolve(display, null)).Message);
        // This copies the first device under a new Id, so its socket is wired twice.
        var doubled = manifest with { DevicesForJson = [.. devices, devices[0] with { Id = "again" }] };
        Assert.Contains("already wired", Assert.Throws<InvalidDataException>(() => DeviceCatalogues.Resolve(doubled, null)).Message);
        Assert.Throws<InvalidDataException>(() => DeviceCatalogues.Resolve(manifest with { Board = "mpu1" }, null));
    }
}

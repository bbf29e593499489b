/*
 * Checks that MPU4 cabinet meters save to a file and load back. Also checks that AtomicFile writes
 * and updates replace the target file whole, and leave it untouched when the writer throws or
 * declines.
 */
using Sellaren.Cabinet.Boards.Mpu4;
using Sellaren.Core.Devices.Meters;
using Sellaren.Core.Storage;
using Xunit;

namespace Sellaren.Tests.Core;

public sealed class StorageTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sellaren-storage-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void MetersSaveThroughAReplaceAndReadBack()
    {
        var path = Mpu4CabinetMeters.FilePath(Path.Combine(_dir, "game.nvram"));
        // Eight meters. A 150-cycle pulse below steps once, and the 50-cycle one does not.
        var meters = new MeterBank(new MeterBankSettings(8, 100));
        meters.Drive(Mpu4CabinetMeters.CashInMeter, true, 0);
        meters.Drive(Mpu4CabinetMeters.CashInMeter, false, 150);
        meters.Drive(Mpu4CabinetMeters.CashOutMeter, true, 200);
        meters.Drive(Mpu4CabinetMeters.CashOutMeter, false, 250);   // too short a pulse to step

        Assert.True(Mpu4CabinetMeters.Save(path, meters.Steps));
        Assert.Equal([1L, 0, 0, 0, 0, 0, 0, 0], Mpu4CabinetMeters.Load(path));
        Assert.Equal(1, Mpu4CabinetMeters.CashInTenP(meters));
        // Only the target file remains, so no temporary file was left behind.
        Assert.Single(Directory.GetFiles(_dir));
    }

    [Fact]
    public void AFailedOrDeclinedWriteLeavesTheOldFileWhole()
    {
        var path = Path.Combine(_dir, "settings.json");
        AtomicFile.WriteAllText(path, "old");

        // The writer fails midway after writing "half". The old contents must survive.
        Assert.Throws<InvalidOperationException>(() => AtomicFile.Write(path, stream =>
        {
            stream.Write("half"u8);
            throw new InvalidOperationException();
        }));
        // Returning false declines the update, so "new" is discarded.
        Assert.False(AtomicFile.Update(path, temp =>
        {
            File.WriteAllText(temp, "new");
            return false;
        }));
        Assert.Equal("old", File.ReadAllText(path));

        Assert.True(AtomicFile.Update(path, temp =>
        {
            File.AppendAllText(temp, "+new");
            return true;
        }));
        // The temp file starts as a copy of the old one, which is why appending gives "old+new".
        Assert.Equal("old+new", File.ReadAllText(path));
        Assert.Single(Directory.GetFiles(_dir));
    }
}

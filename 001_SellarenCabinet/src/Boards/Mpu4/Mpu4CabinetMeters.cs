using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Sellaren.Core.Devices.Meters;
using Sellaren.Core.Storage;
using Sellaren.Layout.Boards.Mpu4;

namespace Sellaren.Cabinet.Boards.Mpu4;

/// <summary>
/// The MPU4's meter bank for the cabinet: the cash-in and cash-out meters (steps of 10p), and the meters file that
/// rides beside the battery file.
/// </summary>
public static class Mpu4CabinetMeters
{
    /// <summary>
    /// Indexes into the meter bank's steps; Steps fills these two and leaves the other six zero.
    /// </summary>
    public const int CashInMeter = 0;
    public const int CashOutMeter = 1;

    /// <summary>
    /// Camel case, so the file's key is "steps".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static long CashInTenP(MeterBank meters) => Step(meters, CashInMeter);

    public static long CashOutTenP(MeterBank meters) => Step(meters, CashOutMeter);

    /// <summary>The meter steps imported readings prime: total in and total out, the rest zero.</summary>
    public static long[] Steps(Mpu4MeterReadings readings)
    {
        ArgumentNullException.ThrowIfNull(readings);
        // Eight meters, with totals in the cash-in and cash-out slots.
        return [readings.TotalIn, readings.TotalOut, 0, 0, 0, 0, 0, 0];
    }

    /// <summary>The meters file beside a battery file.</summary>
    public static string FilePath(string batteryPath) => Path.ChangeExtension(batteryPath, ".meters.json");

    /// <summary>The saved meter steps, or <c>null</c> when the file is missing or unreadable.</summary>
    public static long[]? Load(string path)
    {
        try
        {
            // A file holding JSON null, or lacking steps, also gives null.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<MeterFile>(File.ReadAllBytes(path), JsonOptions)?.Steps
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Writes the meter steps; <c>false</c> when the file could not be written.</summary>
    public static bool Save(string path, IReadOnlyList<long> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);
        try
        {
            // The steps are copied, so the file holds their values at the time of the call.
            AtomicFile.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(new MeterFile(steps.ToArray()), JsonOptions));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static long Step(MeterBank meters, int meter)
    {
        ArgumentNullException.ThrowIfNull(meters);
        // A bank with fewer steps than the meter index throws.
        return meters.Steps[meter];
    }

    private sealed record MeterFile(long[] Steps);
}

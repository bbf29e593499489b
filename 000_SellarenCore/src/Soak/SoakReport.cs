/*
 * Turns a list of soak run results into a pair of files that share a stamp: a plain-text summary
 * built by Text, and the same list serialised as indented JSON. Write checks its arguments, makes
 * the folder, then writes the text file before the JSON, both through AtomicFile. Text can also be
 * called on its own to get the summary without touching disk.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Sellaren.Core.Storage;

namespace Sellaren.Core.Soak;

/// <summary>Writes soak results as a report pair: a text summary to read, and the same results as JSON.</summary>
public static class SoakReport
{
    /// <summary>
    /// Shared by every call; indented output keeps the JSON readable beside the text report.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Writes <c>soak-{stamp}.txt</c> and <c>soak-{stamp}.json</c> in a folder, creating it.</summary>
    /// <returns>The text report's path, then the JSON's.</returns>
    public static (string Report, string Data) Write(IReadOnlyList<SoakResult> results, string directory, string stamp)
    {
        ArgumentNullException.ThrowIfNull(results);
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentException.ThrowIfNullOrWhiteSpace(stamp);
        // CreateDirectory also succeeds when the folder already exists, so several runs can share
        // one folder under different stamps.
        Directory.CreateDirectory(directory);
        var report = Path.Combine(directory, $"soak-{stamp}.txt");
        var data = Path.Combine(directory, $"soak-{stamp}.json");
        AtomicFile.WriteAllText(report, Text(results));
        AtomicFile.WriteAllText(data, JsonSerializer.Serialize(results, JsonOptions));
        return (report, data);
    }

    /// <summary>The text summary: one block per run.</summary>
    public static string Text(IReadOnlyList<SoakResult> results)
    {
        var text = new StringBuilder();
        foreach (var r in results)
        {
            // Each run block opens with its outcome in capitals, then RomSha and the seed. The
            // invariant culture keeps numbers the same on every machine.
            text.AppendLine(CultureInfo.InvariantCulture, $"{r.Outcome.ToString().ToUpperInvariant()}  {r.RomSha}  seed {r.Seed}");
            text.AppendLine(CultureInfo.InvariantCulture, $"  {r.Spins}/{r.TargetSpins} spins, price {r.PriceLabel}, staked {r.StakePence}p");
            text.AppendLine(CultureInfo.InvariantCulture, $"  wagered {Pounds(r.WageredTenP)}, won {Pounds(r.WinningsTenP)}, RTP {r.RtpPercent:0.00}% (target {r.TargetPercent}%)");
            text.AppendLine(CultureInfo.InvariantCulture, $"  drift {Pounds(r.DriftTenP)} (min {Pounds(r.DriftMinTenP)}, max {Pounds(r.DriftMaxTenP)})");
            foreach (var failure in r.Failures)
            {
                text.AppendLine("  FAIL: " + failure);
            }
            foreach (var warning in r.Warnings)
            {
                text.AppendLine("  note: " + warning);
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// Divides by ten and prints two decimals after a pound sign; e.g. 1234 gives £123.40 and -55
    /// gives £-5.50.
    /// </summary>
    private static string Pounds(long tenP) => string.Create(CultureInfo.InvariantCulture, $"£{tenP / 10d:0.00}");
}

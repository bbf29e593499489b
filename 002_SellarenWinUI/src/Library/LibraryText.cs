using System.Globalization;
using Sellaren.Layout.Library.Catalogue;

namespace Sellaren.WinUI.Library;

/// <summary>The library's figures in the words its pages show them.</summary>
public static class LibraryText
{
    /// <summary>The loaded ROM catalogue in one line, or that none is loaded.</summary>
    public static string CatalogueLine(DatCatalogueInfo? catalogue)
    {
        if (catalogue is null) return "No ROM catalogue is loaded.";
        string name = string.IsNullOrWhiteSpace(catalogue.Description) ? Path.GetFileName(catalogue.Path) : catalogue.Description;
        string version = string.IsNullOrWhiteSpace(catalogue.Version) ? string.Empty : " " + catalogue.Version;
        return string.Create(CultureInfo.CurrentCulture,
            $"{name}{version}: {catalogue.SetCount:N0} sets, {catalogue.RomCount:N0} ROMs, imported {catalogue.ImportedUtc.ToLocalTime():d MMM yyyy}.");
    }

    /// <summary>Time played to the minute: "under a minute played", "45 min played", "3 h 5 min played".</summary>
    public static string PlayTime(long seconds)
    {
        var played = TimeSpan.FromSeconds(Math.Max(0, seconds));
        if (played.TotalMinutes < 1) return "under a minute played";
        return played.TotalHours < 1
            ? $"{played.Minutes} min played"
            : string.Create(CultureInfo.CurrentCulture, $"{(long)played.TotalHours:N0} h {played.Minutes} min played");
    }

    /// <summary>A byte count as KB, MB or GB, one decimal from a megabyte up.</summary>
    public static string Size(long bytes) => bytes switch
    {
        < 1L << 20 => string.Create(CultureInfo.CurrentCulture, $"{Math.Max(1, bytes / 1024):N0} KB"),
        < 1L << 30 => string.Create(CultureInfo.CurrentCulture, $"{bytes / 1048576d:0.0} MB"),
        _ => string.Create(CultureInfo.CurrentCulture, $"{bytes / 1073741824d:0.0} GB"),
    };
}

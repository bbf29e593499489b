namespace Sellaren.WinUI.Migration;

/// <summary>The earlier programs whose layouts SELLAREN can find and open: MFME, EFME and PFME.</summary>
internal enum LegacyApp
{
    Mfme,
    Efme,
    Pfme,
}

/// <summary>The names the library shows for the programs its layouts were made with.</summary>
internal static class LegacyApps
{
    /// <summary>The program a layout of this extension was made with; an extension no program is known by, in capitals.</summary>
    public static string SourceLabel(string? extension) => extension?.ToLowerInvariant() switch
    {
        ".sellaren" => "SELLAREN",
        ".efme" => "EFME",
        ".pfme" => "PFME",
        ".fml" or ".dat" or ".gam" => "MFME",
        null or "" => "Unknown",
        _ => extension.TrimStart('.').ToUpperInvariant(),
    };
}

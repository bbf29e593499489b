namespace Sellaren.WinUI.Migration;

/// <summary>The earlier programs whose layouts SELLAREN can find and open: MFME, EFME and PFME.</summary>
internal enum LegacyApp
{
    Mfme,
    Efme,
    Pfme,
}

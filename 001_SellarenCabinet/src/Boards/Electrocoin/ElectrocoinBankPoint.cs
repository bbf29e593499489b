namespace Sellaren.Cabinet.Boards.Electrocoin;

/// <summary>How an Electrocoin diagnostic board shows the credits banked.</summary>
/// <remarks>
/// The total, in ten-pence steps, shows on digit 1 while it is at most 999 and on digit 2 above that.
/// </remarks>
public static class ElectrocoinBankPoint
{
    /// <summary>The free digit a diagnostic board watches the total on.</summary>
    public static int DigitFor(int bankPence) =>
        System.Math.Clamp(bankPence / 10, 0, 9999) > 999 ? 2 : 1;
}

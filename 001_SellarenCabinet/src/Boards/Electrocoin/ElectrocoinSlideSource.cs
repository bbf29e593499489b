/*
 * Lists slide sources; None comes first, so it is the default value.
 */
namespace Sellaren.Cabinet.Boards.Electrocoin;

public enum ElectrocoinSlideSource
{
    None,
    Tubes,
    PayoutMeters,
    BankDisplay,
}

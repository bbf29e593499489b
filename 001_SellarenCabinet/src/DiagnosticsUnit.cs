/*
 * Units in which a diagnostics value can be reported.
 */
namespace Sellaren.Cabinet;

public enum DiagnosticsUnit
{
    Count,
    Money,
    SignedMoney,
    Percent,
}

/*
 * Selects among three frame rate modes; Automatic is the default value.
 */
namespace Sellaren.WinUI.Rendering;

internal enum FrameRateMode
{
    Automatic,
    Full,
    Limit
}

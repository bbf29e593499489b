/*
 * Two immutable records hold catalogue data: reels by index, lamps by port and bit.
 */
namespace Sellaren.Layout;

public sealed record CatalogReel(int Index, string DisplayName);

public sealed record CatalogLamp(int Port, int Bit, string Name, string DefaultColour);

/*
 * Draws text into a packed 3-bytes-per-pixel RGB buffer with a 5-by-7 bitmap font, where each font
 * dot becomes a blockSize square. The static constructor fills a 128-entry glyph table for digits
 * and capital letters, and SetGlyph copies each letter to its lowercase code. MeasureWidth and
 * MeasureHeight give the size of the box that Render fills.
 */
using System;

namespace Sellaren.Layout;

public static class GlyphRasteriser {
	/// <summary>
	/// Indexed by character code; each glyph is seven rows of 5-bit masks, with bit 4 as the
	/// leftmost column.
	/// </summary>
	private static readonly byte[][] Font;

	static GlyphRasteriser() {
		Font = new byte[128][];
		SetGlyph('0', new byte[7] { 14, 17, 19, 21, 25, 17, 14 });
		SetGlyph('1', new byte[7] { 4, 12, 4, 4, 4, 4, 14 });
		SetGlyph('2', new byte[7] { 14, 17, 1, 2, 4, 8, 31 });
		SetGlyph('3', new byte[7] { 14, 17, 1, 6, 1, 17, 14 });
		SetGlyph('4', new byte[7] { 2, 6, 10, 18, 31, 2, 2 });
		SetGlyph('5', new byte[7] { 31, 16, 30, 1, 1, 17, 14 });
		SetGlyph('6', new byte[7] { 14, 17, 16, 30, 17, 17, 14 });
		SetGlyph('7', new byte[7] { 31, 1, 2, 4, 8, 8, 8 });
		SetGlyph('8', new byte[7] { 14, 17, 17, 14, 17, 17, 14 });
		SetGlyph('9', new byte[7] { 14, 17, 17, 15, 1, 17, 14 });
		SetGlyph('A', new byte[7] { 14, 17, 17, 31, 17, 17, 17 });
		SetGlyph('B', new byte[7] { 30, 17, 17, 30, 17, 17, 30 });
		SetGlyph('C', new byte[7] { 14, 17, 16, 16, 16, 17, 14 });
		SetGlyph('D', new byte[7] { 30, 17, 17, 17, 17, 17, 30 });
		SetGlyph('E', new byte[7] { 31, 16, 16, 30, 16, 16, 31 });
		SetGlyph('F', new byte[7] { 31, 16, 16, 30, 16, 16, 16 });
		SetGlyph('G', new byte[7] { 14, 17, 16, 19, 17, 17, 14 });
		SetGlyph('H', new byte[7] { 17, 17, 17, 31, 17, 17, 17 });
		SetGlyph('I', new byte[7] { 14, 4, 4, 4, 4, 4, 14 });
		SetGlyph('J', new byte[7] { 1, 1, 1, 1, 17, 17, 14 });
		SetGlyph('K', new byte[7] { 17, 18, 20, 24, 20, 18, 17 });
		SetGlyph('L', new byte[7] { 16, 16, 16, 16, 16, 16, 31 });
		SetGlyph('M', new byte[7] { 17, 27, 21, 17, 17, 17, 17 });
		SetGlyph('N', new byte[7] { 17, 25, 21, 19, 17, 17, 17 });
		SetGlyph('O', new byte[7] { 14, 17, 17, 17, 17, 17, 14 });
		SetGlyph('P', new byte[7] { 30, 17, 17, 30, 16, 16, 16 });
		SetGlyph('Q', new byte[7] { 14, 17, 17, 17, 21, 18, 13 });
		SetGlyph('R', new byte[7] { 30, 17, 17, 30, 20, 18, 17 });
		SetGlyph('S', new byte[7] { 15, 16, 16, 14, 1, 1, 30 });
		SetGlyph('T', new byte[7] { 31, 4, 4, 4, 4, 4, 4 });
		SetGlyph('U', new byte[7] { 17, 17, 17, 17, 17, 17, 14 });
		SetGlyph('V', new byte[7] { 17, 17, 17, 17, 17, 10, 4 });
		SetGlyph('W', new byte[7] { 17, 17, 17, 17, 21, 27, 17 });
		SetGlyph('X', new byte[7] { 17, 17, 10, 4, 10, 17, 17 });
		SetGlyph('Y', new byte[7] { 17, 17, 10, 4, 4, 4, 4 });
		SetGlyph('Z', new byte[7] { 31, 1, 2, 4, 8, 16, 31 });
		// Space has all-zero rows, so it draws nothing; Render also uses it for characters without
		// a glyph.
		Font[32] = new byte[7];
	}

	/// <summary>
	/// Each character takes 5 blocks, with one block between characters, so "AB" at blockSize 2 is
	/// 2·5·2 + 1·2 = 22 pixels.
	/// </summary>
	public static int MeasureWidth(ReadOnlySpan<char> text, int blockSize) {
		if (text.IsEmpty)
			return 0;
		int count = text.Length;
		int gaps = count - 1;
		return count * 5 * blockSize + gaps * blockSize;
	}

	public static int MeasureHeight(int blockSize) {
		return 7 * blockSize;
	}

	/// <summary>
	/// Pixel (xx, yy) starts at byte (yy * bufferWidth + xx) * 3, in R, G, B order. A negative
	/// origin throws, but blocks past the right or bottom edge are clipped pixel by pixel.
	/// </summary>
	public static void Render(ReadOnlySpan<char> text, int blockSize, int x, int y, int bufferWidth, int bufferHeight, Span<byte> rgbBuffer, byte r, byte g, byte b) {
		if (blockSize <= 0)
			throw new ArgumentOutOfRangeException("blockSize");
		if (x < 0 || y < 0 || bufferWidth <= 0 || bufferHeight <= 0)
			throw new ArgumentException("Invalid dimensions.");
		int advance = 5 * blockSize;
		for (int i = 0; i < text.Length; i++) {
			char c = text[i];
			// Codes of 128 or more, and lower codes with no glyph, fall back to the blank space
			// glyph.
			byte[] rows = ((c < Font.Length) ? Font[c] : null);
			if (rows == null)
				rows = Font[32];
			int gx = x + i * (advance + blockSize);
			for (int row = 0; row < 7; row++) {
				byte bits = rows[row];
				for (int col = 0; col < 5; col++) {
					// Shifting by 4 - col reads each row mask starting from its leftmost bit.
					if (((bits >> 4 - col) & 1) != 1)
						continue;
					int px = gx + col * blockSize;
					int py = y + row * blockSize;
					for (int dy = 0; dy < blockSize; dy++) {
						int yy = py + dy;
						if (yy < 0 || yy >= bufferHeight)
							continue;
						for (int dx = 0; dx < blockSize; dx++) {
							int xx = px + dx;
							if (xx >= 0 && xx < bufferWidth) {
								int p = (yy * bufferWidth + xx) * 3;
								rgbBuffer[p] = r;
								rgbBuffer[p + 1] = g;
								rgbBuffer[p + 2] = b;
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Letters are also stored 32 codes higher, so lowercase text renders in capitals.
	/// </summary>
	internal static void SetGlyph(char c, byte[] rows) {
		Font[c] = rows;
		if (c >= 'A' && c <= 'Z')
			Font[c + 32] = rows;
	}
}

namespace Sellaren.Cabinet.Boards.Mpu6;

/// <summary>
/// The mpu6 alphanumeric display font: text to segment codes, through the shared
/// alphanumeric font.
/// </summary>
public static class Mpu6SegmentFont
{
	/// <summary>The number of characters on the alphanumeric display.</summary>
	public const int AlphaDigits = 16;

	/// <summary>The segment code for one character.</summary>
	public static byte Encode(char c) => AlphaSevenSegmentFont.Encode(c);

	/// <summary>The segment image of a text across the display's characters.</summary>
	public static byte[] Alpha(string text)
		=> AlphaSevenSegmentFont.Text(text, AlphaDigits);
}

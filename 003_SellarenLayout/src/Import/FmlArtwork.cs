using System.Buffers.Binary;
using Sellaren.Layout.Editing.Bloom;
using Sellaren.Layout.ReelSymbols;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Sellaren.Layout.Import;

/// <summary>decodes a bitmap payload and stores it in the asset store, as a PNG</summary>
internal sealed class FmlArtwork
{
	private readonly byte[] data;
	private readonly AssetStore store;
	private readonly FmlImportReport report;
	private readonly Dictionary<string, string> done = new(StringComparer.Ordinal);

	public FmlArtwork(byte[] data, Dictionary<string, byte[]> assets, FmlImportReport report)
	{
		this.data = data;
		this.store = new AssetStore(assets);
		this.report = report;
	}

	/// <summary>a stored PNG, or null when the payload cannot be decoded — the reference is then kept and the artwork is absent</summary>
	/// <param name="key">clears the green drawing key, where the bitmap's corner carries it</param>
	/// <param name="transparent">clears a colour</param>
	/// <param name="opaque">the payload's own alpha is discarded</param>
	public string Add(FmlImage image, string name, Key key = Key.None, uint? transparent = default,
		bool opaque = false)
		=> this.Add(image, name, key, transparent, opaque, null, null);

	/// <summary>one frame of a bitmap that may hold two frames side by side</summary>
	/// <returns>the stored PNG, or null for a second frame of a bitmap that holds only one</returns>
	public string AddFrame(FmlImage image, string name, (int Width, int Height) box, int frame,
		Key key = Key.None, uint? transparent = default)
		=> this.AddFrame(image, name, box, frame, key, transparent, null);

	public string AddFrame(FmlImage image, string name, (int Width, int Height) box, int frame,
		Key key, uint? transparent, FmlImage multiplyBy)
	{
		// A 40 by 30 box over an 80 by 30 bitmap gives two frames, and frame 1 is cropped from x =
		// 40. Any other size is used whole.
		var twoFrames = this.TwoFrames(image, box);
		if (frame != 0 && !twoFrames)
		{
			return null;
		}

		var crop = twoFrames ? new Rectangle(frame * box.Width, 0, box.Width, box.Height) : default(Rectangle?);
		return this.Add(image, name, key, transparent, false, crop, multiplyBy);
	}

	/// <summary>a mask, stored with its alpha discarded</summary>
	public string AddMask(FmlImage mask, string name)
		=> this.Add(mask, name, Key.None, null, true, null, null);

	/// <summary>whether the bitmap is exactly two boxes wide and one box high</summary>
	public bool TwoFrames(FmlImage image, (int Width, int Height) box)
		=> box.Width > 0 && this.Header(image) is { } size
			&& size.Width == 2 * box.Width && size.Height == box.Height;

	/// <summary>the width and height a bitmap's header gives, the height counted positive</summary>
	private (int Width, int Height)? Header(FmlImage image)
	{
		if (image is null || image.Length < 26 || image.Offset + 26 > this.data.Length)
		{
			return null;
		}

		// Width at byte 18 and height at byte 22 of the info header. A negative height marks a
		// top-down bitmap, hence the absolute value.
		return (BinaryPrimitives.ReadInt32LittleEndian(this.data.AsSpan(image.Offset + 18)),
			Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(this.data.AsSpan(image.Offset + 22))));
	}

	/// <param name="crop">takes only this part of the bitmap, for a frame of a sheet of frames</param>
	/// <param name="multiplyBy">an overlay multiplied into the bitmap</param>
	private string Add(FmlImage image, string name, Key key, uint? transparent,
		bool opaque, Rectangle? crop, FmlImage multiplyBy = null)
	{
		if (image is null)
		{
			return null;
		}

		// The key holds every input that changes the stored bytes, but not the name, so a later
		// call with the same payload and settings gets the first call's path whatever name it
		// passes.
		var mapKey = FormattableString.Invariant($"{image.Offset}:{image.Length}:{key}:{transparent}:{opaque}:{crop}:{multiplyBy?.Offset}");
		if (done.TryGetValue(mapKey, out var existing))
		{
			return existing;
		}

		var picture = Decode(image, opaque);
		try
		{
			if (picture is null)
			{
				// A payload that fails to decode is remembered as null, so it is decoded and noted
				// only once.
				this.done[mapKey] = null;
				return null;
			}

			if (crop is { } frame)
			{
				picture.Mutate(c => c.Crop(frame));
			}

			if (transparent is { } colour)
			{
				FmlArtwork.CutColour(picture, colour);
			}

			// the green drawing key is cleared only where the bitmap's corner carries it
			if (key == FmlArtwork.Key.Green && FmlArtwork.IsChroma(picture[0, 0]))
			{
				picture.ProcessPixelRows(rows =>
				{
					for (var y = 0; y < rows.Height; y++)
					{
						var row = rows.GetRowSpan(y);
						for (var x = 0; x < row.Length; x++)
						{
							ref var pixel = ref row[x];
							if (FmlArtwork.IsChroma(pixel))
							{
								pixel.A = 0;
							}
						}
					}
				});
			}

			// the overlay is multiplied into the picture
			if (multiplyBy is not null)
			{
				var over = this.Decode(multiplyBy, opaque: true);
				if (over is not null)
				{
					using (over)
					{
						// LampOverlayMask works on BGRA bytes, so the picture goes out and comes
						// back in that order. The overlay keeps its own size.
						var under = FmlArtwork.Bgra(picture);
						Sellaren.Layout.Editing.Bloom.LampOverlayMask.Apply(under, picture.Width, picture.Height,
							FmlArtwork.Bgra(over), over.Width, over.Height, LampOverlayMode.Multiply, 1);
						FmlArtwork.FromBgra(picture, under);
					}
				}
			}

			var stored = this.store.Add(FmlArtwork.Png(picture), name);
			this.done[mapKey] = stored;
			return stored;
		}
		finally
		{
			// The picture is disposed on every path, including the cached-null and early returns;
			// only the encoded bytes are kept.
			picture?.Dispose();
		}
	}

	private static byte[] Bgra(Image<Rgba32> picture)
	{
		var bytes = new byte[picture.Width * picture.Height * 4];
		var at = 0;
		picture.ProcessPixelRows(rows =>
		{
			for (var y = 0; y < rows.Height; y++)
			{
				var row = rows.GetRowSpan(y);
				for (var x = 0; x < row.Length; x++)
				{
					var pixel = row[x];
					bytes[at++] = pixel.B;
					bytes[at++] = pixel.G;
					bytes[at++] = pixel.R;
					bytes[at++] = pixel.A;
				}
			}
		});
		return bytes;
	}

	private static void FromBgra(Image<Rgba32> picture, byte[] bgra)
	{
		picture.ProcessPixelRows(rows =>
		{
			var at = 0;
			for (var y = 0; y < rows.Height; y++)
			{
				var row = rows.GetRowSpan(y);
				for (var x = 0; x < row.Length; x++)
				{
					row[x] = new Rgba32(bgra[at + 2], bgra[at + 1], bgra[at], bgra[at + 3]);
					at += 4;
				}
			}
		});
	}

	/// <summary>the disc's artwork, cut to the window its layers' overlay leaves, and that overlay where it is not clear</summary>
	/// <returns>the stored disc and overlay paths, each null where it is absent</returns>
	
	public (string Disc, string Overlay) AddDisc(FmlImage disc, IReadOnlyList<FmlImage> layers, int width, int height,
		string discName, string overlayName)
	{
		if (disc is null)
		{
			return (null, null);
		}

		using var picture = this.Decode(disc);
		if (picture is null)
		{
			return (null, null);
		}

		// Layers may decode to null. All of them are disposed in the finally, including after a
		// failure while building the overlay.
		var masks = layers.Select(this.DecodeLayer).ToList();
		try
		{
			using var overlay = FmlDiscArt.Overlay(masks, width, height);
			// The window is cut from the disc before the disc is encoded.
			if (overlay is not null && FmlDiscArt.Window(overlay) is { } window)
			{
				FmlDiscArt.Cut(picture, window);
			}

			var discPath = this.store.Add(FmlArtwork.Png(picture), discName);
			var overlayPath = overlay is not null && FmlDiscArt.ClearTransparent(overlay)
				? this.store.Add(FmlArtwork.Png(overlay), overlayName)
				: null;
			return (discPath, overlayPath);
		}
		finally
		{
			masks.ForEach(m => (m as IDisposable)?.Dispose());
		}
	}

	/// <summary>the reel's glass: its shade, stretched to size, as black whose alpha grows as the shade darkens, and its overlay drawn over it</summary>
	
	public string ReelGlass(FmlImage shade, FmlImage overlay, int width, int height, string name)
	{
		if (width < 1 || height < 1 || shade is null && overlay is null)
		{
			return null;
		}

		using var picture = new Image<Rgba32>(width, height);
		var shows = false;
		if (shade is not null && this.Decode(shade) is { } darken)
		{
			using (darken)
			{
				darken.Mutate(c => c.Resize(new ResizeOptions
				{
					Size = new Size(width, height),
					Mode = ResizeMode.Stretch,
					Sampler = KnownResamplers.Triangle
				}));
				darken.ProcessPixelRows(picture, (from, to) =>
				{
					for (var y = 0; y < from.Height; y++)
					{
						var source = from.GetRowSpan(y);
						var target = to.GetRowSpan(y);
						for (var x = 0; x < source.Length; x++)
						{
							var pixel = source[x];
							// Integer luma with weights 299, 587 and 114 per thousand, plus 500 to
							// round. Black gives alpha 255 and white gives 0. Grey 128 at full
							// alpha gives 127.
							var luma = (pixel.R * 299 + pixel.G * 587 + pixel.B * 114 + 500) / 1000;
							var buried = (byte)((255 - luma) * pixel.A / 255);
							target[x] = new Rgba32(0, 0, 0, buried);
							shows |= buried != 0;
						}
					}
				});
			}
		}

		if (this.DecodeLayer(overlay) is { } gloss)
		{
			using (gloss)
			{
				picture.Mutate(c => c.DrawImage(gloss, new Point(0, 0), 1));
				shows |= FmlArtwork.Visible(gloss);
			}
		}

		// A glass with no visible pixel is not stored.
		return shows ? this.store.Add(FmlArtwork.Png(picture), name) : null;
	}

	/// <summary>a still picture, stretched to size, with its overlay drawn over it</summary>
	
	public string PictureWithOverlay(FmlImage picture, uint? transparent, FmlImage overlay,
		int width, int height, string name)
	{
		// Without a visible overlay nothing is stored, not even the picture alone.
		if (picture is null || width < 1 || height < 1 || this.DecodeLayer(overlay) is not { } glass)
		{
			return null;
		}

		using (glass)
		{
			if (!FmlArtwork.Visible(glass) || this.Decode(picture) is not { } printing)
			{
				return null;
			}

			using (printing)
			{
				// The colour is cut before the stretch, so the triangle filter blends the cut
				// edges into transparency rather than leaving a fringe of the colour.
				if (transparent is { } colour)
				{
					FmlArtwork.CutColour(printing, colour);
				}

				printing.Mutate(c => c.Resize(new ResizeOptions
				{
					Size = new Size(width, height),
					Mode = ResizeMode.Stretch,
					Sampler = KnownResamplers.Triangle
				}).DrawImage(glass, new Point(0, 0), 1));
				return this.store.Add(FmlArtwork.Png(printing), name);
			}
		}
	}

	/// <summary>whether any pixel of the picture is not transparent</summary>
	
	private static bool Visible(Image<Rgba32> picture)
	{
		var any = false;
		picture.ProcessPixelRows(rows =>
		{
			// The scan stops at the first row that holds a non-transparent pixel.
			for (var y = 0; y < rows.Height && !any; y++)
			{
				var row = rows.GetRowSpan(y);
				for (var x = 0; x < row.Length; x++)
				{
					if (row[x].A != 0)
					{
						any = true;
						break;
					}
				}
			}
		});
		return any;
	}

	/// <summary>the decoded size of a bitmap payload without storing it</summary>
	
	public (int Width, int Height)? Size(FmlImage image)
	{
		if (image is null)
		{
			return null;
		}

		// The whole payload is decoded just to read its size.
		var picture = this.Decode(image);
		try
		{
			return picture is null ? null : (picture.Width, picture.Height);
		}
		finally
		{
			picture?.Dispose();
		}
	}

	/// <summary>a bitmap as a black mask whose alpha falls with its brightness: darker covers more</summary>
	/// <returns>the stored name, and how dark the bitmap's top-left pixel is, from zero for white to one for black</returns>
	
	public (string Name, double Blackness)? Shading(FmlImage mask, string name)
	{
		if (mask is null)
		{
			return null;
		}

		var picture = this.Decode(mask);
		try
		{
			if (picture is null)
			{
				return null;
			}

			// The top-left pixel is read before the loop overwrites every pixel with black. Grey
			// (128, 128, 128) gives 1 − 384 / 765 ≈ 0.498.
			var at = picture[0, 0];
			var blackness = 1 - (at.R + at.G + at.B) / 765.0;
			picture.ProcessPixelRows(rows =>
			{
				for (var y = 0; y < rows.Height; y++)
				{
					var row = rows.GetRowSpan(y);
					for (var x = 0; x < row.Length; x++)
					{
						ref var pixel = ref row[x];
						var luma = (pixel.R * 299 + pixel.G * 587 + pixel.B * 114 + 500) / 1000;
						pixel = new Rgba32(0, 0, 0, (byte)((255 - luma) * pixel.A / 255));
					}
				}
			});
			return (this.store.Add(FmlArtwork.Png(picture), name), Math.Round(blackness, 3));
		}
		finally
		{
			picture?.Dispose();
		}
	}

	/// <summary>the mean colour of a mask's lit pixels, scaled to full brightness</summary>
	/// <returns>the colour, or null where the mask draws no colour of its own</returns>
	
	public string MaskTint(FmlImage mask)
	{
		if (mask is null)
		{
			return null;
		}

		using var picture = this.Decode(mask, opaque: true);
		if (picture is null)
		{
			return null;
		}

		double r = 0, g = 0, b = 0;
		long n = 0;
		picture.ProcessPixelRows(rows =>
		{
			for (var y = 0; y < rows.Height; y++)
			{
				var row = rows.GetRowSpan(y);
				for (var x = 0; x < row.Length; x++)
				{
					var pixel = row[x];
					// dark pixels are left out of the average
					if (pixel.R + pixel.G + pixel.B > 96)
					{
						r += pixel.R;
						g += pixel.G;
						b += pixel.B;
						n++;
					}
				}
			}
		});

		if (n == 0)
		{
			return null;
		}

		// a desaturated average is the anti-aliased white a mask's edges leave behind, not a deliberate colour
		var bright = Math.Max(r, Math.Max(g, b));
		var dim = Math.Min(r, Math.Min(g, b));
		// Sums stand in for means, since only their ratios matter. Sums in the ratio 200 : 100 :
		// 50 have a spread of 0.75 and scale to "#FFFF8040". A spread under 0.2 gives null.
		return bright <= 0 || (bright - dim) / bright < 0.2
			? null
			: FormattableString.Invariant($"#FF{Channel(r, bright):X2}{Channel(g, bright):X2}{Channel(b, bright):X2}");

		static byte Channel(double value, double max) => (byte)Math.Clamp(Math.Round(value / max * 255), 0, 255);
	}

	/// <summary>the band cut into its stops, stored one to a stop</summary>
	/// <returns>one PNG per stop, or null when the bitmap is not a band</returns>
	
	public IReadOnlyList<string> Slices(FmlImage band, int stops, Func<int, string> fileName)
	{
		if (band is null || stops <= 0)
		{
			return null;
		}

		using var picture = this.Decode(band, opaque: true);
		// Each stop needs at least one row of the band.
		if (picture is null || picture.Height < stops)
		{
			return null;
		}

		var paths = new List<string>(stops);
		for (var stop = 0; stop < stops; stop++)
		{
			using var slice = ReelBandPicture.Crop(picture, stop, stops);
			paths.Add(this.store.Add(FmlArtwork.Png(slice), fileName(stop)));
		}

		return paths;
	}

	/// <summary>the band as a single wide strip — every stop cut from the band and laid side by side</summary>
	/// <returns>the wide strip's stored asset path, or null when the bitmap is not a band</returns>
	
	public string AddSideBySide(FmlImage band, int stops, string name)
	{
		if (band is null || stops <= 0)
		{
			return null;
		}

		using var picture = this.Decode(band, opaque: true);
		if (picture is null || picture.Height < stops)
		{
			return null;
		}

		// A 300-high band of 3 stops gives a strip 100 high and three band widths wide.
		var height = picture.Height / stops;
		using var wide = new Image<Rgba32>(picture.Width * stops, height);
		for (var stop = 0; stop < stops; stop++)
		{
			using var slice = ReelBandPicture.Crop(picture, stop, stops);
			var left = stop * picture.Width;
			// Stop n is drawn n band widths from the left.
			wide.Mutate(c => c.DrawImage(slice, new Point(left, 0), 1));
		}

		return this.store.Add(FmlArtwork.Png(wide), name);
	}

	/// <summary>null when the payload is no bitmap ImageSharp can decode</summary>
	private Image<Rgba32> Decode(FmlImage image, bool opaque = false)
	{
		try
		{
			var picture = Image.Load<Rgba32>(this.data.AsSpan(image.Offset, image.Length));
			var anyAlpha = false;
			picture.ProcessPixelRows(rows =>
			{
				// When opaque is set the scan is skipped, anyAlpha stays false and every pixel is
				// forced to full alpha below.
				for (var y = 0; y < rows.Height && !anyAlpha && !opaque; y++)
				{
					var row = rows.GetRowSpan(y);
					for (var x = 0; x < row.Length; x++)
					{
						if (row[x].A != 0)
						{
							anyAlpha = true;
							break;
						}
					}
				}
			});

			// A bitmap whose alpha is zero everywhere would be invisible, so it is made fully
			// opaque instead.
			if (!anyAlpha)
			{
				picture.ProcessPixelRows(rows =>
				{
					for (var y = 0; y < rows.Height; y++)
					{
						var row = rows.GetRowSpan(y);
						for (var x = 0; x < row.Length; x++)
						{
							row[x].A = 255;
						}
					}
				});
			}

			return picture;
		}
		catch (Exception e) when (e is UnknownImageFormatException or InvalidImageContentException
			or NotSupportedException)
		{
			this.report.Note(FormattableString.Invariant($"a bitmap at {image.Offset:X} could not be decoded ({e.Message}); the element has no artwork there"));
			return null;
		}
	}

	/// <summary>null for an absent payload, or a 32-bit bitmap whose alpha is zero throughout</summary>
	private Image<Rgba32> DecodeLayer(FmlImage image)
		=> image is null || FmlArtwork.AllAlphaZero(this.data.AsSpan(image.Offset, image.Length))
			? null
			: this.Decode(image);

	private static bool AllAlphaZero(ReadOnlySpan<byte> bmp)
	{
		// 54 bytes cover the 14-byte file header and the 40-byte info header; the bit count is at
		// byte 28 and must be 32.
		if (bmp.Length < 54 || bmp[0] != 'B' || bmp[1] != 'M' || BinaryPrimitives.ReadInt16LittleEndian(bmp[28..]) != 32)
		{
			return false;
		}

		// The pixel data starts at the offset stored at byte 10. Each 32-bit pixel is stored B, G,
		// R, A, so alpha is every fourth byte from at + 3.
		var at = BinaryPrimitives.ReadInt32LittleEndian(bmp[10..]);
		for (var i = at + 3; i < bmp.Length; i += 4)
		{
			if (bmp[i] != 0)
			{
				return false;
			}
		}

		// Empty pixel data counts as not all zero, so such a layer still goes on to Decode.
		return at < bmp.Length;
	}

	/// <summary>makes every pixel of the given colour transparent</summary>

	private static void CutColour(Image<Rgba32> picture, uint argb)
	{
		// Only red, green and blue are compared; the alpha byte of the colour is ignored.
		var r = (byte)(argb >> 16);
		var g = (byte)(argb >> 8);
		var b = (byte)argb;
		picture.ProcessPixelRows(rows =>
		{
			for (var y = 0; y < rows.Height; y++)
			{
				var row = rows.GetRowSpan(y);
				for (var x = 0; x < row.Length; x++)
				{
					ref var pixel = ref row[x];
					if (pixel.R == r && pixel.G == g && pixel.B == b)
					{
						pixel.A = 0;
					}
				}
			}
		});
	}

	/// <summary>a drawing-key colour: pure green and its mid-tones, not the dark greens bitmaps are drawn in</summary>

	private static bool IsChroma(Rgba32 p) => p.A != 0 && p.R <= 14 && p.B <= 14 && p.G >= 120;

	/// <summary>
	/// RGBA output keeps the alpha channel even when every pixel is opaque.
	/// </summary>
	private static readonly PngEncoder PngRgbaEncoder = new() { ColorType = PngColorType.RgbWithAlpha };

	private static byte[] Png(Image<Rgba32> picture)
	{
		using var ms = new MemoryStream();
		picture.SaveAsPng(ms, FmlArtwork.PngRgbaEncoder);
		return ms.ToArray();
	}

	public enum Key
	{
		None,
		Green
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Sellaren.Cabinet.Render;

/// <summary>
/// Decodes the cabinet's bundled pictures from their forward-slash resource keys, keeping each
/// decode and each resize for reuse.
/// </summary>
internal sealed class RenderAssets : IDisposable
{
    private readonly IReadOnlyDictionary<string, byte[]> _bytes;
    /// <summary>
    /// Decodes are keyed by exact spelling. Byte lookups use whatever comparer the supplied
    /// dictionary has.
    /// </summary>
    private readonly Dictionary<string, Image<Rgba32>?> _decoded = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Path, int Width, int Height), Image<Rgba32>> _resized = new();

    /// <summary>
    /// Creates the asset store.
    /// </summary>
    /// <param name="bytes">The resource bytes, keyed by forward-slash resource path.</param>
    public RenderAssets(IReadOnlyDictionary<string, byte[]> bytes)
    {
        _bytes = bytes ?? throw new ArgumentNullException(nameof(bytes));
    }

    /// <summary>
    /// Gets every resource path carried.
    /// </summary>
    public IReadOnlyCollection<string> Paths => new List<string>(_bytes.Keys);

    /// <summary>
    /// Decodes a bundled picture, or returns <see langword="null"/> when it is absent or
    /// undecodable. A decode failure must not take the whole render down.
    /// </summary>
    /// <param name="path">The forward-slash resource path.</param>
    /// <returns>The decoded image, or <see langword="null"/>.</returns>
    public Image<Rgba32>? Picture(string path)
    {
        if (string.IsNullOrEmpty(path))
            return null;

        // A hit may be a stored null. An absent or undecodable picture is remembered, not retried.
        if (_decoded.TryGetValue(path, out Image<Rgba32>? cached))
            return cached;

        Image<Rgba32>? decoded = null;
        byte[]? data = Bytes(path);
        if (data != null)
        {
            try
            {
                decoded = Image.Load<Rgba32>(data);
            }
            catch (Exception cause) when (
                cause is UnknownImageFormatException or InvalidImageContentException or NotSupportedException)
            {
                decoded = null;
            }
        }

        _decoded[path] = decoded;
        return decoded;
    }

    /// <summary>
    /// Gets the native pixel size of a bundled picture, or <see langword="null"/> when it is
    /// absent or undecodable.
    /// </summary>
    /// <param name="path">The forward-slash resource path.</param>
    /// <returns>Width and height in pixels, or <see langword="null"/>.</returns>
    public (int Width, int Height)? PixelSize(string path)
    {
        Image<Rgba32>? picture = Picture(path);
        return picture is null ? null : (picture.Width, picture.Height);
    }

    /// <summary>
    /// Gets a bundled picture resized to an exact pixel size, or <see langword="null"/> when it
    /// is absent or undecodable.
    /// </summary>
    /// <remarks>
    /// <para>
    /// One is made per target size and kept, so drawing the same picture at the same size again
    /// does not resample it again.
    /// </para>
    /// <para>
    /// Exact rather than fitted: the picture is stretched to the requested size. That is a
    /// resample, not a 9-slice — the corners warp with the rest. A picture already at the
    /// requested size is returned as it is.
    /// </para>
    /// </remarks>
    /// <param name="path">The forward-slash resource path.</param>
    /// <param name="width">Target width in pixels.</param>
    /// <param name="height">Target height in pixels.</param>
    /// <returns>The resized image, or <see langword="null"/>.</returns>
    public Image<Rgba32>? Resized(string path, int width, int height)
    {
        Image<Rgba32>? she = Picture(path);
        if (she == null || width <= 0 || height <= 0) return null;
        // The decoded image itself is returned, not a clone, and it is not added to the resize
        // cache.
        if (she.Width == width && she.Height == height) return she;

        // Each distinct path spelling and size pair gets its own resample.
        if (!_resized.TryGetValue((path, width, height), out Image<Rgba32>? made))
        {
            made = she.Clone(ctx => ctx.Resize(width, height));
            _resized[(path, width, height)] = made;
        }

        return made;
    }

    /// <summary>
    /// Gets the raw bytes of a bundled resource, or <see langword="null"/> when it is absent.
    /// </summary>
    /// <param name="path">The forward-slash resource path.</param>
    /// <returns>The raw bytes, or <see langword="null"/>.</returns>
    public byte[]? Bytes(string path)
    {
        if (_bytes.TryGetValue(path, out byte[]? data))
            return data;

        // Backslash paths are retried with forward slashes.
        string normalized = path.Replace('\\', '/');
        if (_bytes.TryGetValue(normalized, out data))
            return data;

        // The "assets/" prefix is toggled as a last try. "assets/reels/a.png" also finds
        // "reels/a.png", and the reverse. The 7 is the prefix's length.
        return normalized.StartsWith("assets/", StringComparison.OrdinalIgnoreCase)
            ? _bytes.GetValueOrDefault(normalized[7..])
            : _bytes.GetValueOrDefault("assets/" + normalized);
    }

    /// <summary>
    /// Releases the decoded images.
    /// </summary>
    public void Dispose()
    {
        // Resized entries are always clones, and a same-size request is never stored here, so no
        // image is disposed twice.
        foreach (Image<Rgba32> resized in _resized.Values)
            resized.Dispose();
        foreach (Image<Rgba32>? decoded in _decoded.Values)
            decoded?.Dispose();
        _resized.Clear();
        _decoded.Clear();
    }
}

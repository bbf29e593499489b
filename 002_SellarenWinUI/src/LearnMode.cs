using System;
using System.Collections.Generic;
using System.Linq;
using Sellaren.Layout;

namespace Sellaren.WinUI;

/// <summary>
/// Records which lamp outputs a cabinet switches while an author watches, so the author can learn which
/// output drives which lamp.
/// </summary>
/// <remarks>
/// Outputs are learned from edges: every frame is compared byte-wise against the previous one, and each bit
/// that changed counts as one toggle of that output. When no lamp moved, a frame costs
/// <see cref="PortCount"/> byte comparisons and nothing else.
/// </remarks>
public sealed class LearnMode
{
    /// <summary>The number of lamp port bytes in one frame.</summary>
    public const int PortCount = 24;

    /// <summary>Bits in one port byte.</summary>
    private const int BitsPerPort = 8;

    /// <summary>How many toggles the overlay lists — enough to cover one effect's rows, not a log.</summary>
    private const int MaxRecent = 8;
    /// <summary>
    /// Starts all zero, so the first frame after construction or Clear counts every set bit as a
    /// toggle.
    /// </summary>
    private readonly byte[] _previous = new byte[PortCount];
    /// <summary>
    /// Keyed by output. Each value holds the number of changes and the frame counter of the latest
    /// change.
    /// </summary>
    private readonly Dictionary<(int Port, int Bit), (int Hits, long Frame)> _toggles = new();

    // Named lamps: their state is kept and ranked by LampLearnRanking.
    private readonly LampLearnRanking _named = new();
    /// <summary>
    /// Starts at 0, so a negative frame counter is rejected even on the first frame.
    /// </summary>
    private long _lastFrameCounter;

    /// <summary>Whether any named lamp state has arrived since the last <see cref="Clear"/>.</summary>
    public bool WatchingNamedLamps { get; private set; }

    /// <summary>
    /// Folds one frame of named lamp states into the ranking and returns the ranking's result.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="named"/> is null.</exception>
    public int FeedNamed(IReadOnlyDictionary<string, double> named)
    {
        ArgumentNullException.ThrowIfNull(named);
        WatchingNamedLamps = true;
        return _named.Observe(named);
    }

    /// <summary>
    /// The top named lamps, capped at <see cref="MaxRecent"/>.
    /// </summary>
    public IReadOnlyList<LampLearnEntry> RecentNamed => _named.Top(MaxRecent);

    /// <summary>
    /// Folds one frame into the record. Call this for <em>every</em> frame, so no toggle is missed.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="lamps"/> is null.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="lamps"/> is not <see cref="PortCount"/> bytes, or <paramref name="frameCounter"/>
    /// moved backwards.
    /// </exception>
    public void Feed(byte[] lamps, long frameCounter)
    {
        ArgumentNullException.ThrowIfNull(lamps);
        if (lamps.Length != PortCount)
        {
            throw new ArgumentException($"Expected {PortCount} lamp ports.", nameof(lamps));
        }

        // Equal is legal; going backwards would mix an earlier session's toggles into this one.
        if (frameCounter < _lastFrameCounter)
        {
            throw new ArgumentException("Frame counter must be monotonic.", nameof(frameCounter));
        }
        // Updated only after both checks pass, so a rejected frame leaves the record untouched.
        _lastFrameCounter = frameCounter;

        for (int port = 0; port < PortCount; port++)
        {
            // XOR leaves a 1 wherever the bit differs. Previous 0b0000_0101 against 0b0000_0110
            // gives 0b0000_0011, so bits 0 and 1 each count one toggle.
            byte changed = (byte)(_previous[port] ^ lamps[port]);
            if (changed == 0)
            {
                continue;
            }

            for (int bit = 0; bit < BitsPerPort; bit++)
            {
                byte mask = (byte)(1 << bit);
                if ((changed & mask) != 0)
                {
                    var key = (port, bit);
                    // When the key is absent, prior stays (0, 0), so a first change records Hits =
                    // 1.
                    _toggles.TryGetValue(key, out var prior);
                    _toggles[key] = (prior.Hits + 1, frameCounter);
                }
            }
        }

        // Copied rather than kept by reference. A caller refilling the same array for the next
        // frame would otherwise be compared against itself and show no changes.
        lamps.CopyTo(_previous, 0);
    }

    /// <summary>
    /// Toggles seen so far, most recent first and then most toggled, capped at <see cref="MaxRecent"/>.
    /// Sorted on each read rather than on arrival, so the per-frame work stays small.
    /// </summary>
    public IReadOnlyList<LearnToggle> Recent => _toggles
        .Select(t => new LearnToggle(t.Key.Port, t.Key.Bit, t.Value.Hits, t.Value.Frame))
        .OrderByDescending(t => t.LastSeen).ThenByDescending(t => t.Hits)
        .Take(MaxRecent)
        .ToList();

    /// <summary>Starts learning again, for a fresh effect. Also resets the named lamp ranking.</summary>
    public void Clear()
    {
        Array.Clear(_previous);
        _toggles.Clear();
        // Reset so a new session may start its frame counter from 0 again without tripping the
        // monotonic check.
        _lastFrameCounter = 0;
        _named.Reset();
        WatchingNamedLamps = false;
    }
}

/// <summary>One output's record.</summary>
/// <param name="Port">The port it lives in, 0-23.</param>
/// <param name="Bit">Bit 0-7 within that port.</param>
/// <param name="Hits">How many times this bit changed (either direction).</param>
/// <param name="LastSeen">The frame counter of the most recent change.</param>
public sealed record LearnToggle(int Port, int Bit, int Hits, long LastSeen);

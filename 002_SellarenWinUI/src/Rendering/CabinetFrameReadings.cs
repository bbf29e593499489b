using Sellaren.Cabinet;
using Sellaren.Cabinet.Boards.Electrocoin;
using Sellaren.Core.Devices.SegmentDisplays;
using Sellaren.Layout;

namespace Sellaren.WinUI.Rendering;

/// <summary>What the cabinet's own controls read off a frame: lamps, display channels and their text.</summary>
internal static class CabinetFrameReadings
{
    extension(CabinetFrame frame)
    {
        /// <summary>The cancel lamp: on while the reels are held and the hold lamp's flash is on.</summary>
        public bool IsCancelLit => frame.Electrocoin() is { ReelsHeld: true, HoldLampFlashOn: true };

        /// <summary>The alpha display's digits as the board last drew them; null where it has none.</summary>
        public byte[]? Redraws => frame.Electrocoin()?.AlphaDigits is { Length: > 0 } digits ? digits : null;

        /// <summary>The starburst display's segment words; null where the board has none.</summary>
        public byte[]? Starburst => frame.Electrocoin()?.StarburstSegments;

        /// <summary>Whether the board lamp at <paramref name="port"/> and <paramref name="mask"/> is lit.</summary>
        public bool IsBoardLampLit(int port, byte mask) => frame.LampLevel(port, mask) > 0;

        /// <summary>A display channel's segment bytes, or null where the channel carries none.</summary>
        public byte[]? ChannelData(int channel) => frame.SegmentsFor(channel) is { Length: > 0 } bytes ? bytes : null;

        /// <summary>The channel's digits that show their decimal point: bit n for digit n.</summary>
        public int Decimal(int channel)
        {
            var bytes = frame.SegmentsFor(channel);
            var mask = 0;
            for (var i = 0; i < bytes.Length && i < 32; i++)
            {
                if (SegmentGlyphs.HasDecimalPoint(bytes[i])) mask |= 1 << i;
            }
            return mask;
        }

        /// <summary>The text a display drawn as text shows now; null while its channel carries nothing.</summary>
        public string? DisplayText(SegmentDisplayElement element) =>
            frame.ChannelData(element.Channel) is { } bytes ? SegmentDisplayText.Text(bytes, element) : null;
    }
}

// Stand-in: where a program keeps its FPGA register map and its Hi-Tech panel's button table is
// read by mining the program's code, which depends on knowledge of the programs this project does
// not hold. Every image reads as using the canonical register map, and no panel table is found.

namespace Sellaren.Core.Boards.Pluto6.Memory
{
    /// <summary>Where a program addresses the FPGA's registers.</summary>
    public sealed record FpgaRegisterMap(bool IsCanonical)
    {
        /// <summary>The map a program image uses.</summary>
        public static FpgaRegisterMap ForImage(byte[] image)
        {
            ArgumentNullException.ThrowIfNull(image);
            return new FpgaRegisterMap(true);
        }
    }
}

namespace Sellaren.Core.Boards.Pluto6.Programs.Mining
{
    /// <summary>A Hi-Tech panel's button table, packed in its program.</summary>
    public static class HiTechPanelTable
    {
        /// <summary>One button of the table: the input it names and its selector.</summary>
        public sealed record Definition(string Input, int Selector);

        /// <summary>The table found in a program, as its raw entries; none where no table is found.</summary>
        public static IReadOnlyList<(string Input, int Selector)> Mine(byte[] image, uint baseAddress)
        {
            ArgumentNullException.ThrowIfNull(image);
            return [];
        }

        /// <summary>The buttons of a mined table.</summary>
        public static IReadOnlyList<Definition> Buttons(IReadOnlyList<(string Input, int Selector)> table)
            => [.. table.Select(entry => new Definition(entry.Input, entry.Selector))];

        /// <summary>The switch-bank line a selector reaches: its low five bits.</summary>
        public static int LineOf(int selector) => selector & 0x1F;
    }
}

using Sellaren.Core.Boards.Pluto6.Memory;

namespace Sellaren.Core.Boards.Pluto6.Programs.Mining;

/// <summary>
/// Makes a starter record for a program nothing is known about: filed under its image's digest,
/// titled from its header record or, without one, its folder. Its role, buttons, lamps and reels
/// stay unknown until the machine is brought up.
/// </summary>
public sealed class ProgramRecordSeeder
{
    /// <summary>The starter record of the program at <paramref name="programPath"/>.</summary>
    /// <exception cref="InvalidDataException">The file is not an S-record image.</exception>
    public ProgramRecord Mine(string programPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        var image = S19Image.Load(programPath);
        var folder = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(programPath)));
        return new ProgramRecord
        {
            Sha256 = image.Sha256,
            Title = image.Header.Length > 0 ? image.Header
                : !string.IsNullOrEmpty(folder) ? folder
                : Path.GetFileNameWithoutExtension(programPath),
        };
    }
}

namespace Sellaren.WinUI;

/// <summary>Reads app command-line flags.</summary>
internal static class CommandLineArgs
{
    /// <summary>True when <paramref name="flag"/> appears anywhere in the process command line.</summary>
    public static bool HasFlag(string flag)
    {
        // Index 0, the executable path, is compared too.
        foreach (var arg in Environment.GetCommandLineArgs())
        {
            if (string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>First token after <paramref name="flag"/>, or null.</summary>
    public static string? ValueAfter(string flag)
    {
        var args = Environment.GetCommandLineArgs();
        // Starts at 1 to skip the executable path, and stops one short so a trailing flag yields
        // null.
        for (var i = 1; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }
        return null;
    }
}

namespace Sellaren.WinUI;

/// <summary>
/// The running host's share of the status line: a status the host has not reported before
/// replaces what the line says, and an unchanged one leaves other messages standing.
/// </summary>
internal sealed class HostStatusLine
{
    private string? _shown;

    /// <summary>The text to show now, or null when the line should stay as <paramref name="current"/> is.</summary>
    public string? Next(string current, string? status)
    {
        if (string.Equals(status, _shown, StringComparison.Ordinal)) return null;
        _shown = status;
        return string.Equals(current, status, StringComparison.Ordinal) ? null : status ?? string.Empty;
    }

    /// <summary>The host's status, shown whatever the line says now.</summary>
    public string Show(string? status)
    {
        _shown = status;
        return status ?? string.Empty;
    }
}

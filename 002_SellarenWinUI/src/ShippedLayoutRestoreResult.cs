namespace Sellaren.WinUI;

/// <summary>
/// What a restore did — or the reason it stopped.
/// </summary>
internal sealed record ShippedLayoutRestoreResult(int Copied, int Shipped, string? Error)
{
    /// <summary>True when every shipped snapshot was copied without error.</summary>
    public bool Complete => Error is null && Copied == Shipped;
}

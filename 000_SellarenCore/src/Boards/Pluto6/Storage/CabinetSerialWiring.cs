namespace Sellaren.Core.Boards.Pluto6.Storage;

/// <summary>What a board's two serial ports are wired to.</summary>
public sealed record CabinetSerialWiring(UartAttachment Uart1, UartAttachment Uart2)
{
    /// <summary>Both ports idle.</summary>
    public static CabinetSerialWiring Unwired { get; } = new(UartAttachment.None, UartAttachment.None);
}

namespace Sellaren.Core.Boards.Pluto6.Storage;

/// <summary>A coin acceptor as it names itself on the bus.</summary>
public sealed record CabinetCoinAcceptorIdentity(string Manufacturer, string ProductCode)
{
    /// <summary>The name the fitment stores it under: "Manufacturer ProductCode".</summary>
    public string Id => $"{Manufacturer} {ProductCode}";
}

/// <summary>A note acceptor as it names itself on the bus.</summary>
public sealed record CabinetNoteAcceptorIdentity(string Manufacturer, string ProductCode)
{
    /// <summary>The name the fitment stores it under: "Manufacturer ProductCode".</summary>
    public string Id => $"{Manufacturer} {ProductCode}";
}

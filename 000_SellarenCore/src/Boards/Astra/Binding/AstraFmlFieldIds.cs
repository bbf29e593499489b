namespace Sellaren.Core.Boards.Astra.Binding;

/// <summary>The common FML fields an Astra layout's button records carry.</summary>
public static class AstraFmlFieldIds
{
    /// <summary>The switch input a button reads.</summary>
    public const int ButtonInput = 24;

    /// <summary>1 where the button is a coin switch.</summary>
    public const int ButtonCoinSwitch = 25;
}

using Sellaren.Core.Money;

namespace Sellaren.Layout;

/// <summary>
/// One coin mechanism from the project's own <see cref="CoinDenomination"/> vocabulary, as
/// the project browser lists it, with its display name.
/// </summary>
public sealed record CatalogCoin(CoinDenomination Denomination, string DisplayName);

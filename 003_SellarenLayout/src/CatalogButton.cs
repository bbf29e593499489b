using Sellaren.Core.Buttons;

namespace Sellaren.Layout;

/// <summary>
/// One cabinet button from the project's own <c>Sellaren.Core.Buttons.CabinetButton</c>
/// vocabulary, as the project browser lists it, with its display name.
/// </summary>
public sealed record CatalogButton(CabinetButton Id, string DisplayName);

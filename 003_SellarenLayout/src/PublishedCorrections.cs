using Sellaren.Core.Boards.Electrocoin;

namespace Sellaren.Layout;

/// <summary>
/// The correction record shared with the layout: what the bundle profile healed.
/// </summary>
public static class PublishedCorrections
{
  /// <summary>Heals for arithmetic-mode members. Null when none were published.</summary>
  public static BundleProfileHeals? Heals { get; set; }
}

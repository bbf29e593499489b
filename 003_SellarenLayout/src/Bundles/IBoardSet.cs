using Sellaren.Core.Boards;

namespace Sellaren.Layout.Bundles;

/// <summary>
/// The per-board contract the running bundle is built from. Everything below the bundle boundary is
/// shared and driven by the manifest; only this block is supplied by code.
/// </summary>
public interface IBoardSet
{
    /// <summary>Stable board key used in paths and the manifest's <c>board</c> field.</summary>
    string Board { get; }

    /// <summary>Human-readable name shown in the catalogue and CLI listing.</summary>
    string Name { get; }

    /// <summary>Construct a fresh, unconfigured <see cref="IBoard"/> for this set.</summary>
    IBoard CreateBoard();

    /// <summary>
    /// The way this board's pool is turned into coin pulses, or <c>null</c> where it is not
    /// described as data.
    /// </summary>
    public MoneyProfile? Money => null;
}

using System;

namespace Sellaren.WinUI;

/// <summary>
/// Whether a focused node is inside a field's own container. The container
/// is reached by walking <paramref name="parent"/> links.
/// </summary>
/// <remarks>
/// Pure: the caller supplies the parent walk, so the containment check works
/// for any node type without this type knowing its structure.
/// </remarks>
internal static class FocusContainment
{
    /// <summary>
    /// A null node returns false, and a node equal to root returns true. The walk ends only when
    /// parent returns null, so a parent chain that cycles without reaching root never ends.
    /// </summary>
    public static bool IsWithin<T>(T node, T root, Func<T, T> parent)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(parent);

        var current = node;
        while (current is not null)
        {
            if (ReferenceEquals(current, root))
            {
                return true;
            }

            current = parent(current);
        }

        return false;
    }
}

using System.Runtime.InteropServices;

namespace WinRT.Sellaren_WinUIGenericHelpers
{
    /// <summary>
    /// The two lookups the module initializer registers. The CsWinRT generator that would fill
    /// them with precomputed tables is off in this build, so they hold no entries: for every type
    /// they answer null, and CsWinRT works out the type's interface entries and runtime class
    /// name itself, as it does for any type no lookup knows.
    /// </summary>
    internal static partial class GlobalVtableLookup
    {
        private static ComWrappers.ComInterfaceEntry[]? LookupVtableEntries(Type type) => null;

        private static string? LookupRuntimeClassName(Type type) => null;
    }
}

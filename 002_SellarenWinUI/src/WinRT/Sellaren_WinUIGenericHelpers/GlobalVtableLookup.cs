/*
 * Registers this class's vtable-entry and runtime-class-name lookups with the WinRT ComWrappers
 * support when the module loads.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using WinRT;

namespace WinRT.Sellaren_WinUIGenericHelpers
{
    internal static partial class GlobalVtableLookup
    {
        /// <summary>
        /// Runs automatically before the module's other code is used, so the lookups are in place
        /// before any objects are marshaled.
        /// </summary>
        [ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }
    }
}

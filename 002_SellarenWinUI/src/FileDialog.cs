/*
 * Shows the shell's modal file-open, file-save and folder dialogs through their COM interfaces and
 * returns the chosen path, or null when the dialog is cancelled or fails. Each public picker
 * creates a dialog object, sets it up with Prepare, runs it with Show, and releases it in a
 * finally block. Show reads the result back as a file-system path. The Open picker can add one
 * push button per folder shortcut, plus a menu for the shortcuts that can be changed;
 * ShortcutEvents hears those clicks and moves the open dialog to the shortcut's folder. The
 * interface declarations follow the shell's method order, which COM calls rely on.
 */
using System.Runtime.InteropServices;

namespace Sellaren.WinUI.Interop;

/// <summary>
/// A place the Open dialog offers beside its folders: choosing it goes to the folder
/// <paramref name="Resolve"/> names (which may ask for it first), and <paramref name="Change"/>,
/// where there is one, asks for another.
/// </summary>
public sealed record FolderShortcut(string Label, Func<nint, string?> Resolve, Func<nint, string?>? Change);

/// <summary>
/// The Windows file and folder pickers (the shell's common item dialogs), modal to their owner:
/// pick one file, name a file to save, or pick a folder. Each returns null when cancelled. The
/// shell's interfaces are public because COM only calls back into public interfaces.
/// </summary>
public static class FileDialog
{
    /// <summary>Picks one existing file; the shortcuts appear as buttons that go to their folders.</summary>
    public static string? PickSingleFile(nint owner, string? initialFolder = null, (string Label, string Pattern)[]? filters = null,
        string? title = null, IReadOnlyList<FolderShortcut>? shortcuts = null, int filterIndex = 0)
    {
        var dialog = (IFileDialog)new FileOpenDialogClass();
        // FileMustExist and PathMustExist make the dialog refuse a typed name that does not exist,
        // so the returned path names an existing file.
        Prepare(dialog, initialFolder, filters, title, filterIndex, Fos.FileMustExist | Fos.PathMustExist);
        // The extra controls and the event listener must be in place before Show. With no
        // shortcuts, no events object is made and the dialog gets no extra controls.
        ShortcutEvents? events = shortcuts is { Count: > 0 } ? new ShortcutEvents(dialog, owner, shortcuts) : null;
        try
        {
            return Show(dialog, owner);
        }
        finally
        {
            // Unadvise runs before the release, while the dialog is still held, so the dialog lets
            // go of the events object.
            events?.Detach();
            Marshal.ReleaseComObject(dialog);
        }
    }

    /// <summary>Names a file to save, asking before one is overwritten.</summary>
    public static string? PickSaveFile(nint owner, string? initialFolder, string? suggestedName,
        (string Label, string Pattern)[]? filters, string? defaultExtension, string? title)
    {
        var dialog = (IFileDialog)new FileSaveDialogClass();
        Prepare(dialog, initialFolder, filters, title, 0, Fos.OverwritePrompt | Fos.PathMustExist);
        // Prefills the name box; a null or empty name leaves it blank.
        if (!string.IsNullOrEmpty(suggestedName)) dialog.SetFileName(suggestedName);
        // The shell takes the extension without its dot, so ".sellaren" becomes "sellaren".
        if (!string.IsNullOrEmpty(defaultExtension)) dialog.SetDefaultExtension(defaultExtension.TrimStart('.'));
        try
        {
            return Show(dialog, owner);
        }
        finally
        {
            Marshal.ReleaseComObject(dialog);
        }
    }

    /// <summary>Picks a folder.</summary>
    public static string? PickFolder(nint owner, string? initialFolder, string? title)
    {
        var dialog = (IFileDialog)new FileOpenDialogClass();
        // PickFolders turns the Open dialog into a folder picker, so the result is the folder
        // itself, and no filters are set.
        Prepare(dialog, initialFolder, null, title, 0, Fos.PickFolders | Fos.PathMustExist);
        try
        {
            return Show(dialog, owner);
        }
        finally
        {
            Marshal.ReleaseComObject(dialog);
        }
    }

    private static void Prepare(IFileDialog dialog, string? initialFolder, (string Label, string Pattern)[]? filters,
        string? title, int filterIndex, Fos options)
    {
        // The dialog's own default options are read first and kept, and the caller's flags are
        // added to them.
        dialog.GetOptions(out Fos current);
        // ForceFileSystem limits choices to file-system items, which lets Show ask for a
        // file-system path. NoChangeDir keeps the process's current directory unchanged.
        dialog.SetOptions(current | options | Fos.ForceFileSystem | Fos.NoChangeDir);
        if (filters is { Length: > 0 })
        {
            var specs = filters.Select(f => new FilterSpec { Name = f.Label, Spec = f.Pattern }).ToArray();
            // The index below is clamped to the list and then made 1-based: with three filters, a
            // filterIndex of 5 gives 3 and -1 gives 1.
            dialog.SetFileTypes((uint)specs.Length, specs);
            // The shell counts file types from 1.
            dialog.SetFileTypeIndex((uint)Math.Clamp(filterIndex, 0, specs.Length - 1) + 1);
        }
        if (!string.IsNullOrEmpty(title)) dialog.SetTitle(title);
        // SetFolder opens the dialog in this folder every time. An empty or nonexistent folder
        // leaves the choice to the shell.
        if (ShellItemFor(initialFolder) is { } folder) dialog.SetFolder(folder);
    }

    /// <summary>
    /// Runs the dialog modal to owner and returns the chosen item's file-system path.
    /// </summary>
    private static string? Show(IFileDialog dialog, nint owner)
    {
        // A cancelled dialog answers ERROR_CANCELLED rather than a path.
        if (dialog.Show(owner) != 0) return null;
        dialog.GetResult(out IShellItem item);
        // The name comes back as a Unicode string allocated by the COM task allocator, so this
        // method must free it.
        item.GetDisplayName(FileSystemPath, out nint text);
        try
        {
            return Marshal.PtrToStringUni(text);
        }
        finally
        {
            // The free sits in finally, so the buffer is released even if the copy throws.
            Marshal.FreeCoTaskMem(text);
        }
    }

    /// <summary>
    /// Turns a path into a shell item for SetFolder. It returns null when the path is empty, the
    /// folder does not exist or the shell cannot parse it.
    /// </summary>
    private static IShellItem? ShellItemFor(string? folder)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return null;
        Guid shellItem = typeof(IShellItem).GUID;
        // The interface id asks the shell for an IShellItem. A zero HRESULT is success, and any
        // failure yields null rather than an exception.
        return SHCreateItemFromParsingName(folder, IntPtr.Zero, ref shellItem, out IShellItem item) == 0 ? item : null;
    }

    /// <summary>
    /// Listens to the Open dialog's added controls: a shortcut's button goes to its folder; the
    /// Change menu's item asks for that shortcut's folder anew and goes there.
    /// </summary>
    public sealed class ShortcutEvents : IFileDialogEvents, IFileDialogControlEvents
    {
        /// <summary>
        /// Control id of the Change menu. The push buttons use the shortcut indexes 0, 1, 2 and so
        /// on, so this id stays clear of them while there are fewer than 1000 shortcuts.
        /// </summary>
        private const uint ChangeMenu = 1000;
        private readonly IFileDialog _dialog;
        private readonly nint _owner;
        private readonly IReadOnlyList<FolderShortcut> _shortcuts;
        private readonly uint _cookie;

        public ShortcutEvents(IFileDialog dialog, nint owner, IReadOnlyList<FolderShortcut> shortcuts)
        {
            _dialog = dialog;
            _owner = owner;
            _shortcuts = shortcuts;
            var customize = (IFileDialogCustomize)dialog;
            bool anyChange = false;
            for (int i = 0; i < shortcuts.Count; i++)
            {
                // A shortcut's index doubles as its button's control id, which OnButtonClicked
                // uses to find the shortcut again.
                customize.AddPushButton((uint)i, shortcuts[i].Label);
                anyChange |= shortcuts[i].Change is not null;
            }
            // The menu is added only when some shortcut has a Change, and it lists only those
            // shortcuts, each under its own index. With A (no Change) and B (with Change), the
            // menu holds the single item "B..." with id 1.
            if (anyChange)
            {
                customize.AddMenu(ChangeMenu, "Change folder");
                for (int i = 0; i < shortcuts.Count; i++)
                {
                    if (shortcuts[i].Change is not null) customize.AddControlItem(ChangeMenu, (uint)i, shortcuts[i].Label + "...");
                }
            }
            // Registers this object for the dialog's events. The button and menu callbacks come
            // through IFileDialogControlEvents on the same object.
            dialog.Advise(this, out _cookie);
        }

        public void Detach() => _dialog.Unadvise(_cookie);

        public void OnButtonClicked(IFileDialogCustomize customize, uint control) => Go(_shortcuts[(int)control].Resolve);

        public void OnItemSelected(IFileDialogCustomize customize, uint control, uint item)
        {
            // Only Change-menu items are handled. Items were added only for shortcuts with a
            // Change, so Change is not null here.
            if (control == ChangeMenu) Go(_shortcuts[(int)item].Change!);
        }

        /// <summary>
        /// Passes the owner window handle to the shortcut's function. A null answer, or a folder
        /// that does not exist, leaves the dialog where it is.
        /// </summary>
        private void Go(Func<nint, string?> folder)
        {
            if (ShellItemFor(folder(_owner)) is { } item) _dialog.SetFolder(item);
        }

        /// <summary>
        /// The remaining events do nothing. Returning 0 from the two PreserveSig handlers lets the
        /// dialog go on, and a response of 0 leaves share and overwrite questions to the dialog's
        /// default handling.
        /// </summary>
        public void OnCheckButtonToggled(IFileDialogCustomize customize, uint control, bool isChecked) { }
        public void OnControlActivating(IFileDialogCustomize customize, uint control) { }
        public int OnFileOk(IFileDialog dialog) => 0;
        public int OnFolderChanging(IFileDialog dialog, IShellItem folder) => 0;
        public void OnFolderChange(IFileDialog dialog) { }
        public void OnSelectionChange(IFileDialog dialog) { }
        public void OnShareViolation(IFileDialog dialog, IShellItem item, out uint response) => response = 0;
        public void OnTypeChange(IFileDialog dialog) { }
        public void OnOverwrite(IFileDialog dialog, IShellItem item, out uint response) => response = 0;
    }

    /// <summary>
    /// The display-name form that asks GetDisplayName for the item's file-system path.
    /// </summary>
    private const uint FileSystemPath = 0x80058000;

    [Flags]
    public enum Fos : uint
    {
        OverwritePrompt = 0x2,
        NoChangeDir = 0x8,
        PickFolders = 0x20,
        ForceFileSystem = 0x40,
        PathMustExist = 0x800,
        FileMustExist = 0x1000,
    }

    /// <summary>
    /// Two Unicode string pointers in order, the shape SetFileTypes reads for each entry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FilterSpec
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string Name;
        [MarshalAs(UnmanagedType.LPWStr)] public string Spec;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, IntPtr bindContext, ref Guid riid, out IShellItem item);

    /// <summary>
    /// Creating this ComImport class with new creates the COM object of its class id.
    /// </summary>
    [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
    private class FileOpenDialogClass
    {
    }

    [ComImport, Guid("C0B4E2F3-BA21-4773-8DBA-335EC946EB8B")]
    private class FileSaveDialogClass
    {
    }

    /// <summary>
    /// COM calls methods by slot position, so these must stay in the shell's order. PreserveSig on
    /// Show returns the HRESULT as a value, so a cancel arrives as a number rather than an
    /// exception.
    /// </summary>
    [ComImport, Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFileDialog
    {
        [PreserveSig] int Show(nint owner);
        void SetFileTypes(uint count, [MarshalAs(UnmanagedType.LPArray)] FilterSpec[] specs);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(IFileDialogEvents events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(Fos options);
        void GetOptions(out Fos options);
        void SetDefaultFolder(IShellItem folder);
        void SetFolder(IShellItem folder);
        void GetFolder(out IShellItem folder);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
        void AddPlace(IShellItem item, int place);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
    }

    /// <summary>
    /// Declared in slot order, so GetDisplayName has to stay third for the call in Show to reach
    /// it.
    /// </summary>
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellItem
    {
        void BindToHandler(IntPtr bindContext, ref Guid handler, ref Guid riid, out IntPtr result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint form, out nint name);
    }

    [ComImport, Guid("E6FDD21A-163F-4975-9C8C-A69F1BA37034"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFileDialogCustomize
    {
        void EnableOpenDropDown(uint control);
        void AddMenu(uint control, [MarshalAs(UnmanagedType.LPWStr)] string label);
        void AddPushButton(uint control, [MarshalAs(UnmanagedType.LPWStr)] string label);
        void AddComboBox(uint control);
        void AddRadioButtonList(uint control);
        void AddCheckButton(uint control, [MarshalAs(UnmanagedType.LPWStr)] string label, [MarshalAs(UnmanagedType.Bool)] bool isChecked);
        void AddEditBox(uint control, [MarshalAs(UnmanagedType.LPWStr)] string text);
        void AddSeparator(uint control);
        void AddText(uint control, [MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetControlLabel(uint control, [MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetControlState(uint control, out uint state);
        void SetControlState(uint control, uint state);
        void GetEditBoxText(uint control, out nint text);
        void SetEditBoxText(uint control, [MarshalAs(UnmanagedType.LPWStr)] string text);
        void GetCheckButtonState(uint control, [MarshalAs(UnmanagedType.Bool)] out bool isChecked);
        void SetCheckButtonState(uint control, [MarshalAs(UnmanagedType.Bool)] bool isChecked);
        void AddControlItem(uint control, uint item, [MarshalAs(UnmanagedType.LPWStr)] string label);
    }

    /// <summary>
    /// OnFileOk and OnFolderChanging return their HRESULT directly. For the other methods, the
    /// runtime turns a thrown exception into a failure HRESULT.
    /// </summary>
    [ComImport, Guid("973510DB-7D7F-452B-8975-74A85828D354"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFileDialogEvents
    {
        [PreserveSig] int OnFileOk(IFileDialog dialog);
        [PreserveSig] int OnFolderChanging(IFileDialog dialog, IShellItem folder);
        void OnFolderChange(IFileDialog dialog);
        void OnSelectionChange(IFileDialog dialog);
        void OnShareViolation(IFileDialog dialog, IShellItem item, out uint response);
        void OnTypeChange(IFileDialog dialog);
        void OnOverwrite(IFileDialog dialog, IShellItem item, out uint response);
    }

    [ComImport, Guid("36116642-D713-4B97-9B83-7484A9D00433"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFileDialogControlEvents
    {
        void OnItemSelected(IFileDialogCustomize customize, uint control, uint item);
        void OnButtonClicked(IFileDialogCustomize customize, uint control);
        void OnCheckButtonToggled(IFileDialogCustomize customize, uint control, [MarshalAs(UnmanagedType.Bool)] bool isChecked);
        void OnControlActivating(IFileDialogCustomize customize, uint control);
    }
}

/*
 * Tracks the profile corrections applied while the open layout loaded, as a count plus
 * fingerprints that identify them. It offers once to write them into the layout file, and enables
 * a menu entry while they can be written. RegisterHealKeepPrompt refreshes the menu and hooks
 * RootGrid.Loaded so the offer runs once. A named mutex and a settings list saved before the
 * dialog keep instances with the same layout from asking twice. Accepting, or choosing the menu
 * entry, rewrites the bundle, copies its profile text into the open documents and resets the count
 * to zero.
 */
using System.Security.Cryptography;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Core.Storage;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;

namespace Sellaren.WinUI;

/// <summary>
/// The offer to keep the corrections SELLAREN applied while loading a layout in the layout file itself.
/// </summary>
public sealed partial class MainWindow
{
    internal void RegisterHealKeepPrompt()
    {
        UpdateHealKeepMenuState();
        RootGrid.Loaded += OnRootGridLoadedForHealKeepPrompt;
    }

    private async void OnRootGridLoadedForHealKeepPrompt(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first makes the offer run on the first Loaded only.
        RootGrid.Loaded -= OnRootGridLoadedForHealKeepPrompt;
        await OfferHealKeepAsync();
    }

    /// <summary>
    /// The number of corrections applied to the open layout and, when there were any, their fingerprint.
    /// </summary>
    private void SetCurrentBundleHeals(int applied, string? fingerprint = null)
    {
        _currentBundleHealsApplied = applied;
        // Replaces earlier state, so a call with zero applied leaves the fingerprints empty.
        _currentBundleHealFingerprints.Clear();
        if (applied > 0 && fingerprint is not null)
        {
            _currentBundleHealFingerprints.Add(fingerprint);
        }

        UpdateHealKeepMenuState();
    }

    private void AddCurrentBundleHeals(int applied, string? fingerprint = null)
    {
        // Accumulates: applying 2 and then 3 gives 5, and each non-null fingerprint is added to
        // the collection.
        _currentBundleHealsApplied += applied;
        if (applied > 0 && fingerprint is not null)
        {
            _currentBundleHealFingerprints.Add(fingerprint);
        }

        UpdateHealKeepMenuState();
    }

    /// <summary>The open layout plus the corrections offered to keep — a new set asks again,
    /// the same set stays silent.</summary>
    private string HealKeepPromptKey()
    {
        // Layout id "abc" with fingerprints f1 and f2 gives "abc#f1+f2", so a changed correction
        // set asks again.
        return _masterContext.BaselineManifest.Id + "#" + string.Join("+", _currentBundleHealFingerprints);
    }

    /// <summary>
    /// Corrects the board profile of a bundle whose board does not use a ROM profile, returning how
    /// many corrections applied and their fingerprint.
    /// </summary>
    private static int BoardProfileHeals(LayoutBundle bundle, out string? fingerprint)
    {
        fingerprint = null;
        // ROM-profile boards report zero corrections and a null fingerprint.
        if (BoardSets.UsesRomProfile(bundle.Manifest.Board))
        {
            return 0;
        }

        // The cast picks the string overload; a null or empty profile means nothing to correct.
        var profileJson = bundle.ProfileJsonFor((string?)null);
        if (string.IsNullOrEmpty(profileJson))
        {
            return 0;
        }

        // The count and fingerprint come straight from Heal.
        BoardProfileCorrections.Heal(profileJson, bundle.Manifest.Board, App.ProfileHeals, out var applied, out fingerprint);
        return applied;
    }

    private static string? HealFingerprint(byte[]? gameRom)
    {
        // SHA-256 of the ROM bytes as lowercase hex is passed to EntryFingerprint; a null or empty
        // ROM gives null, which Set and Add ignore.
        return gameRom is { Length: > 0 }
            ? App.ProfileHeals.EntryFingerprint(
                Convert.ToHexString(SHA256.HashData(gameRom)).ToLowerInvariant())
            : null;
    }

    private void UpdateHealKeepMenuState()
    {
        // This can run before the menu item exists.
        if (MenuKeepLayoutFixesInFile is null)
        {
            return;
        }

        // All three conditions must hold, so the entry turns off once the count is reset to zero.
        MenuKeepLayoutFixesInFile.IsEnabled = _layoutOpen && _currentBundleHealsApplied > 0
                                              && HasWritableBundlePath(_masterContext.CurrentFilePath);
    }

    private static bool HasWritableBundlePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        // Opening for read and write proves the file is writable; the sharing flags avoid locking
        // out other readers, and the stream is closed at once.
        try
        {
            using FileStream stream = File.Open(path, FileMode.Open, FileAccess.ReadWrite,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or NotSupportedException or ArgumentException)
        {
            return false;
        }
    }

    private async Task OfferHealKeepAsync()
    {
        // Kiosk, arcade child, no open layout, no corrections or an unwritable file means no
        // offer.
        if (_kioskMode || IsKioskRequested() || _arcadeChild || !_layoutOpen || _currentBundleHealsApplied <= 0
            || !HasWritableBundlePath(_masterContext.CurrentFilePath))
        {
            return;
        }

        // False when the key is already recorded, the lock timed out or saving failed.
        if (!TryRememberHealKeepPrompt(HealKeepPromptKey()))
        {
            return;
        }

        var dialog = new ContentDialog
        {
            Title = "Layout updated on loading",
            Content = "SELLAREN corrected this layout while loading it (fixes for layouts published before recent updates). "
                      + "Keep the correction in the layout file, so it no longer depends on the compatibility file? "
                      + "Your stats, DIP settings and any edits you have made are kept either way.",
            PrimaryButtonText = "Keep in file",
            CloseButtonText = "Not now",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot
        };
        // Only the primary button writes; after "Not now" the key stays recorded, so the same set
        // is not offered again.
        if (await ShowDialogAsync(dialog) == ContentDialogResult.Primary)
        {
            await PersistCurrentBundleHealsAsync();
        }
    }

    /// <summary>
    /// Reserves the "already asked for this set" mark BEFORE the dialog, so several instances with
    /// the same layout open do not each raise their own dialog.
    /// </summary>
    private bool TryRememberHealKeepPrompt(string promptKey)
    {
        using Mutex gate = new(false, "Local\\SELLAREN-HealKeepPromptSettings");
        var acquired = false;
        try
        {
            try
            {
                // Waits at most five seconds; an abandoned mutex still gives ownership, so it
                // counts as acquired.
                acquired = gate.WaitOne(TimeSpan.FromSeconds(5));
            }
            catch (AbandonedMutexException)
            {
                acquired = true;
            }

            if (!acquired)
            {
                return false;
            }

            // Settings are reloaded inside the lock so marks saved by other instances are seen;
            // the key match ignores case.
            var merged = LoadSettings();
            var prompted = merged.HealKeepPromptShownLayoutIds ??= [];
            if (prompted.Contains(promptKey, StringComparer.OrdinalIgnoreCase))
            {
                // Another instance is already asking; never ask twice.
                _settings.HealKeepPromptShownLayoutIds = prompted;
                return false;
            }

            prompted.Add(promptKey);
            // Saved immediately, so a second instance loads THIS file before it asks.
            var directory = Path.GetDirectoryName(SettingsFilePath);
            if (directory is not null)
            {
                Directory.CreateDirectory(directory);
            }

            AtomicFile.WriteAllText(SettingsFilePath,
                System.Text.Json.JsonSerializer.Serialize(merged, SettingsJsonOptions));
            _settings.HealKeepPromptShownLayoutIds = prompted;
            return true;
        }
        catch (Exception)
        {
            // Any failure, including the write, means this instance does not ask.
            return false;
        }
        finally
        {
            // Released only when owned, since ReleaseMutex from a non-owner throws.
            if (acquired)
            {
                gate.ReleaseMutex();
            }
        }
    }

    private async Task PersistCurrentBundleHealsAsync()
    {
        var path = _masterContext.CurrentFilePath;
        // This text stays only when the path is null; otherwise TryWrite sets it.
        string? failure = "the file is not writable";
        if (path is not null
            && BundleProfileHealWriter.TryWrite(path, _masterContext.BaselineManifest.Id, out var bundle, out failure)
            && bundle is not null)
        {
            // Profile text is copied before the count is reset to zero, which clears the
            // fingerprints and disables the menu.
            ApplyPersistedProfileText(bundle);
            SetCurrentBundleHeals(0);
            StatusText.Text = "Layout fixes kept in file.";
            return;
        }

        await ShowErrorDialogAsync("Could not update layout",
            "The layout file could not be updated (" + failure + ")."
            + " SELLAREN will keep correcting it on each load instead.");
    }

    private void ApplyPersistedProfileText(LayoutBundle bundle)
    {
        _masterContext.Document.ProfileJson = bundle.ProfileJson;
        // Stations and bundle nodes are paired by index; any extra on either side is left
        // unchanged.
        int count = Math.Min(_stationContexts.Count, bundle.Nodes.Count);
        for (int i = 0; i < count; i++)
        {
            _stationContexts[i].Document.ProfileJson = bundle.Nodes[i].ProfileJson;
        }
    }

    private async void OnMenuKeepLayoutFixesInFile(object sender, RoutedEventArgs e)
    {
        // The enabled state holds the kiosk-free conditions: open layout, corrections present and
        // a writable path.
        if (MenuKeepLayoutFixesInFile.IsEnabled)
        {
            await PersistCurrentBundleHealsAsync();
        }
    }
}

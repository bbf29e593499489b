using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Sellaren.WinUI;

/// <summary>
/// The board's advanced section: a JSON editor over the board's section
/// of the profile, or over the whole profile when no section is found.
/// </summary>
internal sealed class AdvancedJsonSection : IConfigurationSection {
    private readonly ConfigurationPageContext _context;

    /// <summary>
    /// The key whose JSON the editor shows: the board's own key when the
    /// profile carries a section under it, otherwise the profile's own
    /// section key; <c>null</c> when the whole profile is edited.
    /// </summary>
    private readonly string? _key;

    /// <summary>
    /// HasChanges compares ordinally against this text, so a change in whitespace alone still
    /// counts as an edit.
    /// </summary>
    private readonly string _original;

    private readonly TextBox _text;

    public AdvancedJsonSection(ConfigurationPageContext context) {
        ArgumentNullException.ThrowIfNull(context);
        _context = context;
        _key = SectionKeyOf(context.ProfileJson, context.BoardKey);
        // An empty or whitespace profile, or a section that yields nothing, opens as "{}".
        _original = (_key is null ? Pretty(context.ProfileJson) : ProfileSectionEdit.Section(context.ProfileJson, _key)) ?? "{}";
        _text = new TextBox {
            Text = _original,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
            FontSize = 12,
            MinHeight = 240,
            MaxHeight = 520,
            IsSpellCheckEnabled = false,
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(_text, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(_text, ScrollBarVisibility.Auto);
        // Fires on every keystroke, so listeners re-read HasChanges each time.
        _text.TextChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        View = ConfigurationControls.Stack(
            ConfigurationControls.Caption(_key is null
                ? "This board has no settings page of its own yet. Its whole profile.json is below as JSON; edit with care."
                : "This board has no settings page of its own yet. Its \"" + _key + "\" section of profile.json is below as JSON; the rest of the file (name, money) is kept as it is."),
            _text,
            ConfigurationControls.Caption("The board's own loader checks the edit before Apply is offered. Changes take effect after the layout is saved and reloaded."));
    }

    /// <summary>The editor and its notes, in the page's own stack.</summary>
    public FrameworkElement View { get; }

    /// <inheritdoc/>
    public bool HasChanges => !string.Equals(_text.Text, _original, StringComparison.Ordinal);

    /// <inheritdoc/>
    public bool NeedsRelaunch => true;

    /// <inheritdoc/>
    public event EventHandler? Changed;

    /// <summary>Builds the section for <paramref name="context"/>.</summary>
    public static IConfigurationSection Create(ConfigurationPageContext context) => new AdvancedJsonSection(context);

    /// <inheritdoc/>
    public string? Validate() {
        // Unchanged text is never loaded, so opening the page costs no trial load.
        if (!HasChanges) {
            return null;
        }
        string after;
        try {
            after = ProfileJsonAfter();
        } catch (FormatException ex) {
            return ex.Message;
        }
        // The trial bundle gets its own copy of the ROM map, with case-insensitive names, and the
        // edited profile, so a failed load leaves the page's context untouched.
        var trial = new LayoutBundle(_context.Manifest, null, new Dictionary<string, byte[]>(_context.Roms, StringComparer.OrdinalIgnoreCase), null) { ProfileJson = after };
        trial.WithOtherEntries(_context.OtherEntries);
        try {
            BoardSets.Load(trial, null);
            return null;
        } catch (Exception ex) when (ex is InvalidDataException or FormatException or JsonException or InvalidOperationException or ArgumentException or NotSupportedException or KeyNotFoundException) {
            return "The board does not accept this profile: " + ex.Message;
        }
    }

    /// <summary>
    /// The profile JSON the edit produces: the one section written
    /// back on its own, or the whole edited profile indented.
    /// </summary>
    public string ProfileJsonAfter() {
        if (_key is not null) {
            return ProfileSectionEdit.Replace(_context.ProfileJson, _key, _text.Text);
        }
        try {
            // An array, a scalar or the literal null is not a profile; each one ends in the
            // FormatException.
            return (JsonNode.Parse(_text.Text) as JsonObject)?.ToJsonString(Indented)
                ?? throw new FormatException("The profile is not a JSON object.");
        } catch (JsonException ex) {
            throw new FormatException("The profile is not valid JSON: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// The key of <paramref name="profileJson"/> the section editor
    /// should load and write back: the board's own key when the profile
    /// carries a section under it, otherwise the profile's section key
    /// (<c>null</c> when the board's section does not parse).
    /// </summary>
    private static string? SectionKeyOf(string? profileJson, string? boardKey) {
        try {
            if (ProfileSectionEdit.Section(profileJson, boardKey) is not null) {
                return boardKey;
            }
        } catch (FormatException) {
            return null;
        }
        return ProfileSectionEdit.SectionKey(profileJson);
    }

    /// <summary>
    /// <paramref name="json"/> indented, for the editor to show; text
    /// unchanged when it does not parse, so a damaged profile is still
    /// shown for what it is; <c>null</c> when there is no text.
    /// </summary>
    private static string? Pretty(string? json) {
        if (string.IsNullOrWhiteSpace(json)) {
            return null;
        }
        try {
            // The literal null parses to no node, so the text is shown unchanged.
            return JsonNode.Parse(json)?.ToJsonString(Indented) ?? json;
        } catch (JsonException) {
            return json;
        }
    }

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
}

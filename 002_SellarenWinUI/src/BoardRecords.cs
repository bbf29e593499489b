using System;
using System.Text.Json;
using Microsoft.UI.Xaml.Controls;

namespace Sellaren.WinUI;

/// <summary>A board's log channel: its key and the label shown for it.</summary>
public sealed record BoardLogChannel(string Key, string Label);

/// <summary>A profile edit: the text before, the text after, and how to adopt it.</summary>
public sealed record BoardProfileEdit(string Before, string After, Action<string> Adopt);

/// <summary>A program edit: the program bytes, how to rebind the profile to them, and what was edited.</summary>
public sealed record BoardProgramEdit(byte[] Program, Func<string, byte[], string> RebindProfile, string What);

/// <summary>A section edit: the section's key and its JSON.</summary>
public sealed record BoardSectionEdit(string Key, JsonElement Json);

/// <summary>A settings card: its border, its display text and its search keywords.</summary>
public sealed record BoardSettingsCard(Border Card, string Display, string Keywords);

using Vk = Sellaren.Layout.Editing.VirtualKeys;

namespace Sellaren.Layout.Editing;

/// <summary>
/// What a press means when the key editor is listening.
/// </summary>
public static class KeyChordRules
{
	/// <summary>A key plus the modifier mask.</summary>
	public readonly record struct Chord(int Key, int Modifiers = 0);

	/// <summary>
	/// What the editor holds onto before anything else sees it. One list, so the hint that says so
	/// and the editor that enforces it cannot drift apart; its order is not its meaning.
	/// </summary>
	private static readonly Chord[] Reserved =
	[
		new(Vk.O, Vk.Control),               // open a layout
		new(Vk.N, Vk.Control),               // new layout
		new(Vk.W, Vk.Control),               // close the tab
		new(Vk.S, Vk.Control),               // save
		new(Vk.S, Vk.Control | Vk.Shift),    // save under a new name
		new(Vk.OemComma, Vk.Control),        // settings
		new(Vk.Z, Vk.Control),                // undo
		new(Vk.Y, Vk.Control),                // redo
		new(Vk.A, Vk.Control),                // select all
		new(Vk.X, Vk.Control),                // cut
		new(Vk.C, Vk.Control),                // copy
		new(Vk.V, Vk.Control),                // paste
		new(Vk.D, Vk.Control),                // duplicate
		new(Vk.G, Vk.Control),                // group
		new(Vk.G, Vk.Control | Vk.Shift),     // ungroup
		new(Vk.Delete, Vk.None),             // delete
		new(Vk.Left, Vk.None),               // nudge
		new(Vk.Right, Vk.None),
		new(Vk.Up, Vk.None),
		new(Vk.Down, Vk.None),
		new(Vk.Left, Vk.Shift),              // nudge further
		new(Vk.Right, Vk.Shift),
		new(Vk.Up, Vk.Shift),
		new(Vk.Down, Vk.Shift),
		new(Vk.T, Vk.Control),
		new(Vk.P, Vk.Control),
		new(Vk.R, Vk.Control),
		new(Vk.R, Vk.Control | Vk.Shift),
		new(Vk.M, Vk.Control),
		new(Vk.D0, Vk.Control),
		new(Vk.D, Vk.Control | Vk.Shift),
		new(Vk.Q, Vk.Control | Vk.Shift),
		new(Vk.F1, Vk.None),                 // help
		new(Vk.F2, Vk.None),
		new(Vk.F11, Vk.None),
		new(Vk.Escape, Vk.None),
		new(Vk.F4, Vk.Alt),                  // close the window
	];

	/// <summary>
	/// What the editor keeps for itself while the key editor is listening, because stealing one of
	/// these would leave the editor unable to undo, edit or move its selection.
	/// </summary>
	/// <remarks>
	/// The settings chord and showing a grid are deliberately not here: they have nothing to undo,
	/// and asking for one is how finding out whether a chord is still free stays useful.
	/// </remarks>
	private static readonly Chord[] EditorOnly =
	[
		new(Vk.Z, Vk.Control),               // undo
		new(Vk.Y, Vk.Control),               // redo
		new(Vk.A, Vk.Control),                // select all
		new(Vk.X, Vk.Control),                // cut
		new(Vk.C, Vk.Control),                // copy
		new(Vk.V, Vk.Control),                // paste
		new(Vk.G, Vk.Control | Vk.Shift),     // ungroup
		new(Vk.Delete, Vk.None),             // delete
		new(Vk.Left, Vk.None),               // nudge
		new(Vk.Right, Vk.None),
		new(Vk.Up, Vk.None),
		new(Vk.Down, Vk.None),
		new(Vk.Left, Vk.Shift),              // nudge further
		new(Vk.Right, Vk.Shift),
		new(Vk.Up, Vk.Shift),
		new(Vk.Down, Vk.Shift),
	];

	/// <summary>
	/// The chords the editor window's own handler answers to.
	/// </summary>
	private static readonly Chord[] EditorChords =
	[
		new(Vk.Z, Vk.Control),               // undo
		new(Vk.Y, Vk.Control),               // redo
		new(Vk.A, Vk.Control),               // select all
		new(Vk.X, Vk.Control),               // cut
		new(Vk.C, Vk.Control),               // copy
		new(Vk.V, Vk.Control),               // paste
		new(Vk.C, Vk.Control | Vk.Shift),
		new(Vk.V, Vk.Control | Vk.Shift),
		new(Vk.D, Vk.Control),               // duplicate
		new(Vk.G, Vk.Control),               // group
		new(Vk.G, Vk.Control | Vk.Shift),    // ungroup
		new(Vk.M, Vk.Control | Vk.Shift),
		new(Vk.Oem4, Vk.Control),
		new(Vk.Oem6, Vk.Control),
		new(Vk.Delete, Vk.None),             // delete
		new(Vk.Escape, Vk.None),
		new(Vk.Left, Vk.None),               // nudge
		new(Vk.Right, Vk.None),
		new(Vk.Up, Vk.None),
		new(Vk.Down, Vk.None),
		new(Vk.Left, Vk.Shift),              // nudge further
		new(Vk.Right, Vk.Shift),
		new(Vk.Up, Vk.Shift),
		new(Vk.Down, Vk.Shift),
	];

	/// <summary>
	/// A chord only the editor window takes — as opposed to one the operator's board reserves for
	/// itself, which is a board's business rather than the editor's.
	/// </summary>
	public static bool IsEditorChord(int key, int modifiers) =>
		Array.IndexOf(EditorChords, new Chord(key, modifiers)) >= 0;

	/// <summary>
	/// A press the application keeps that the editor window does not take for itself —
	/// <see cref="Reserved"/> minus <see cref="EditorOnly"/>.
	/// </summary>
	public static bool IsAppChordInPlay(int key, int modifiers) =>
		Array.IndexOf(Reserved, new Chord(key, modifiers)) >= 0 &&
		Array.IndexOf(EditorOnly, new Chord(key, modifiers)) < 0;

	/// <summary>
	/// Whether a chord is one the application keeps, and so cannot be given out even when nothing
	/// in the layout answers to it.
	/// </summary>
	/// <remarks>
	/// <paramref name="boardReserved"/> is what the operator's own settings keep BEYOND the fixed
	/// list; left at its default this is exactly the fixed list.
	/// </remarks>
	public static bool IsReserved(
		int key,
		int modifiers,
		IReadOnlyCollection<Chord>? boardReserved = null)
	{
		// Chord is a record struct, so IndexOf matches by key and modifiers, not by instance.
		var chord = new Chord(key, modifiers);
		if (Array.IndexOf(Reserved, chord) >= 0)
		{
			return true;
		}

		// Without a board list only the fixed list counts.
		return boardReserved != null && boardReserved.Contains(chord);
	}

	/// <summary>
	/// The element that already answers to a keystroke, if any, so the editor can say whose chord it
	/// would steal.
	/// </summary>
	/// <remarks>
	/// A conflict only counts between two buttons on the same board when the element asking is
	/// found; otherwise a button on any board counts.
	/// </remarks>
	public static LayoutElement? FindConflict(IEnumerable<LayoutElement> elements, string selfId, int key, int modifiers)
	{
		ArgumentNullException.ThrowIfNull(elements);
		// Built once because it is walked twice, so a lazy sequence is not enumerated again.
		var all = elements as IReadOnlyCollection<LayoutElement> ?? elements.ToList();
		// Stays null when selfId is not among the elements, and then buttons on every board count.
		int? selfBoard = null;
		foreach (var element in all)
		{
			// Ids compare ordinally, so ids that differ only in case are different elements.
			if (string.Equals(element.Id, selfId, StringComparison.Ordinal))
			{
				selfBoard = element.BoardIndex;
				break;
			}
		}

		foreach (var element in all)
		{
			// The asking element is skipped, so capturing the chord it already has is not a
			// conflict.
			if (string.Equals(element.Id, selfId, StringComparison.Ordinal))
			{
				continue;
			}

			// Only buttons with a key can conflict. Modifiers must match exactly, so Ctrl+S does
			// not conflict with Ctrl+Shift+S.
			if (element is ButtonElement otherButton
				&& otherButton.Key is { } otherChord
				&& (selfBoard == null || element.BoardIndex == selfBoard.Value)
				&& otherChord.Key == key
				&& otherChord.Modifiers == modifiers)
			{
				// The first match in enumeration order is the one reported.
				return element;
			}
		}

		return null;
	}

	/// <summary>
	/// What a press means to a key editor that is listening.
	/// </summary>
	public static KeyChordCaptureOutcome Classify(
		int key,
		int modifiers,
		Func<int, int, string?> findConflict,
		out KeyChord? chord,
		out string? conflictLabel,
		IReadOnlyCollection<Chord>? boardReserved = null)
	{
		ArgumentNullException.ThrowIfNull(findConflict);

		chord = null;
		conflictLabel = null;

		// Modifiers are ignored first, so holding Ctrl while listening does not end the capture.
		if (VirtualKeys.IsModifier(key))
		{
			return KeyChordCaptureOutcome.Ignored; // a modifier on its own is not a chord: the NEXT press carries it
		}

		// Escape is checked before the reserved list, which also holds Escape. This way it always
		// cancels, even with modifiers held, instead of reporting Reserved.
		if (key == VirtualKeys.Escape)
		{
			return KeyChordCaptureOutcome.Cancelled;
		}

		// Reserved wins over a conflict, so a button already holding a reserved chord never shows
		// up as its owner.
		if (IsReserved(key, modifiers, boardReserved))
		{
			return KeyChordCaptureOutcome.Reserved;
		}

		// conflictLabel stays set only for the Conflict outcome, and chord is set only for
		// Accepted.
		conflictLabel = findConflict(key, modifiers);
		if (conflictLabel is not null)
		{
			return KeyChordCaptureOutcome.Conflict;
		}

		chord = new KeyChord(key, modifiers);
		return KeyChordCaptureOutcome.Accepted;
	}

	/// <summary>
	/// The plain words for a chord, or "(none)" without one.
	/// </summary>
	/// <remarks>
	/// <paramref name="keyNameFallback"/> names a key no list offers a name for.
	/// </remarks>
	public static string Describe(KeyChord? chord, Func<int, string>? keyNameFallback = null) =>
		chord == null ? "(none)" : Describe(chord.Key, chord.Modifiers, keyNameFallback);

	/// <summary>
	/// The same words, for a key and modifiers not held as a chord.
	/// </summary>
	public static string Describe(int key, int modifiers, Func<int, string>? keyNameFallback = null)
	{
		// The parts always read Ctrl, Alt, Shift, Win, then the key, whatever order they were
		// pressed in. Five is room for the four modifiers and the key. Control|Shift with S reads
		// "Ctrl+Shift+S".
		var sb = new List<string>(5);
		if ((modifiers & Vk.Control) != 0)
		{
			sb.Add("Ctrl");
		}

		if ((modifiers & Vk.Alt) != 0)
		{
			sb.Add("Alt");
		}

		if ((modifiers & Vk.Shift) != 0)
		{
			sb.Add("Shift");
		}

		if ((modifiers & Vk.Win) != 0)
		{
			sb.Add("Win");
		}

		sb.Add(KeyName(key, keyNameFallback));
		return string.Join("+", sb);
	}

	/// <summary>Plain words for a key; <paramref name="fallback"/> for anything not listed.</summary>
	public static string KeyName(int key, Func<int, string>? fallback = null)
	{
		switch (key)
		{
			// These runs rely on each range having consecutive codes: Vk.A + 2 reads "C", and
			// Vk.F1 + 11 reads "F12".
			case >= Vk.A and <= Vk.Z:
				return ((char)('A' + key - Vk.A)).ToString();
			case >= Vk.D0 and <= Vk.D9:
				return ((char)('0' + key - Vk.D0)).ToString();
			case >= Vk.NumPad0 and <= Vk.NumPad9:
				return "Num " + (char)('0' + (key - Vk.NumPad0));
			case >= Vk.F1 and <= Vk.F24:
				return "F" + (key - Vk.F1 + 1);
			case Vk.OemComma:
				return ",";
			case Vk.Oem4:
				return "[";
			case Vk.Oem6:
				return "]";
			case Vk.Oem3:
				return "`";
			// The numpad operators are spelled out per code rather than computed the way the runs
			// above are.
			case Vk.Multiply:
				return "Num *";
			case Vk.Add:
				return "Num +";
			case Vk.Subtract:
				return "Num -";
			case Vk.Decimal:
				return "Num .";
			case Vk.Divide:
				return "Num /";
			case Vk.Space:
				return "Space";
			case Vk.Enter:
				return "Enter";
			case Vk.Tab:
				return "Tab";
			case Vk.Back:
				return "Backspace";
			case Vk.Escape:
				return "Esc";
			case Vk.Delete:
				return "Delete";
			case Vk.Insert:
				return "Insert";
			case Vk.Home:
				return "Home";
			case Vk.End:
				return "End";
			case Vk.PageUp:
				return "Page Up";
			case Vk.PageDown:
				return "Page Down";
			case Vk.Left:
				return "Left";
			case Vk.Right:
				return "Right";
			case Vk.Up:
				return "Up";
			case Vk.Down:
				return "Down";
			default:
				// A fallback that returns null also ends here, as at least two hex digits: 42
				// reads "key 0x2A".
				return fallback?.Invoke(key) ?? $"key 0x{key:X2}";
		}
	}
}

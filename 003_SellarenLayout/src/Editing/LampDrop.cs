namespace Sellaren.Layout.Editing;

/// <summary>
/// What lets a lamp bound to an output be dropped on a panel, and what it becomes there.
/// </summary>
/// <remarks>
/// A lamp dropped is a lamp BOUND - to the naming's output, or to an address typed at the drop.
/// </remarks>
public static class LampDrop
{
	/// <summary>
	/// Side of a lamp created by a drop, in board units.
	/// </summary>
	public const double NewLampSize = 50;

	/// <summary>
	/// Whether a drop that began on an output may bind this object: a button that is not locked,
	/// or a lamp that is not locked, not part of a chaser and has no picture lines.
	/// </summary>
	public static bool TakesOneLamp(LayoutElement element)
	{
		if (element is ButtonElement)
		{
			// A null Locked counts as unlocked. A button is taken whether or not it has a chaser
			// or picture lines.
			return element.Locked is not true;
		}

		// Lines may be null or empty, but not hold any line.
		return element is LampElement { Locked: not true, Chaser: null, Lines: not { Count: > 0 } };
	}

	/// <summary>
	/// A lamp bound to the output the cursor came from, centered on the drop point, placed like a
	/// toolbox drop.
	/// </summary>
	public static LampElement CreateAt(
		LampBinding binding,
		int board,
		double dropX,
		double dropY,
		double canvasWidth,
		double canvasHeight)
	{
		ArgumentNullException.ThrowIfNull(binding);

		var lamp = new LampElement
		{
			Width = NewLampSize,
			Height = NewLampSize,
			Lamp = binding,
		};

		// Half a lamp up-left of the drop point, so the point is the lamp's middle.
		return (LampElement)ElementToolbox.Place(
			lamp,
			dropX - NewLampSize / 2,
			dropY - NewLampSize / 2,
			canvasWidth,
			canvasHeight,
			board);
	}

	/// <summary>
	/// Resolves what the operator typed at the drop to a binding. A name the naming on screen knows
	/// is taken first, then a name <paramref name="bindable"/> accepts; an address (<c>0x2A.3</c>)
	/// is taken only when no naming is on screen; anything else is refused.
	/// </summary>
	/// <remarks>
	/// <paramref name="bindable"/> gives the name to bind for what was typed, or nothing when it
	/// does not identify one output.
	/// </remarks>
	public static LampBinding? Resolve(
		string? reference,
		IReadOnlyDictionary<string, double> named,
		Func<string, string?> bindable)
	{
		ArgumentNullException.ThrowIfNull(named);
		ArgumentNullException.ThrowIfNull(bindable);

		// Null, empty or all-whitespace input resolves to no binding.
		var text = reference?.Trim() ?? "";
		if (text.Length == 0)
		{
			return null;
		}

		// An exact match is tried first, so it wins over a name that differs only in case.
		if (named.ContainsKey(text))
		{
			return LampBinding.Named(text);
		}

		foreach (var candidate in named.Keys)
		{
			// Case-insensitive.
			if (string.Equals(candidate, text, StringComparison.OrdinalIgnoreCase))
			{
				// The stored spelling is bound, not what was typed. If several names differ only
				// in case, the first in enumeration order wins.
				return LampBinding.Named(candidate);
			}
		}

		// An empty answer counts as no match, the same as null.
		var settingsMatch = bindable(text);
		if (settingsMatch is { Length: > 0 })
		{
			return LampBinding.Named(settingsMatch);
		}

		// With a naming on screen the names are all there is to mean; an address typed then is
		// not taken.
		return named.Count == 0 && TryParseAddress(text, out var binding) ? binding : null;
	}

	/// <summary>The address a drop binds from one output of one panel.</summary>
	public static string AddressReference(int port, int bit) =>
		string.Create(System.Globalization.CultureInfo.InvariantCulture, $"0x{port:X2}.{bit}");

	/// <summary>Reads <c>0x2A.3</c>: a port in hexadecimal and a bit 0..7.</summary>
	public static bool TryParseAddress(string text, out LampBinding? binding)
	{
		binding = null;

		// "0x0.0" is the shortest address, five characters.
		if (text == null || text.Length < 5 || !text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}

		var dot = text.IndexOf('.', StringComparison.Ordinal);
		// Only the first dot is found. It must sit second to last, so the bit is one character,
		// and at index 3 to 6, so the port has one to four hex digits. In "0x2A.3" the dot is at
		// index 4.
		if (dot < 3 || dot > 6 || dot != text.Length - 2)
		{
			return false;
		}

		// AllowHexSpecifier does not accept a "0x" prefix, so only the digits after it are parsed.
		// Four hex digits at most always fit an int.
		if (!int.TryParse(
				text.AsSpan(2, dot - 2),
				System.Globalization.NumberStyles.AllowHexSpecifier,
				System.Globalization.CultureInfo.InvariantCulture,
				out var port))
		{
			return false;
		}

		// Any character other than 0 to 7, including 8 and 9, falls outside the range and is
		// refused.
		var bit = text[^1] - '0';
		if (bit is < 0 or > 7)
		{
			return false;
		}

		binding = new LampBinding(port, bit);
		return true;
	}
}

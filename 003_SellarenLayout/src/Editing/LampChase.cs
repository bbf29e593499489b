namespace Sellaren.Layout.Editing;

/// <summary>
/// Turning several lamps into the sequence that runs through them.
/// </summary>
public static class LampChase
{
	/// <summary>
	/// Fewest lamps that can be a sequence: with one there is only "off" and "on", so nothing
	/// runs through it.
	/// </summary>
	public const int MinimumMembers = 2;

	/// <summary>The same unbound identity a fresh lamp is saved under.</summary>
	public static LampBinding Unbound => LampBinding.Named(string.Empty);

	/// <summary>
	/// Why this group cannot be made into a sequence, or <c>null</c> when it can.
	/// </summary>
	public static string? WhyNot(IReadOnlyList<LampElement> members)
	{
		ArgumentNullException.ThrowIfNull(members);

		// Null members throws; one or none gives the message.
		if (members.Count < MinimumMembers)
		{
			return "Select at least two lamps to make a chaser.";
		}

		return null;
	}

	/// <summary>
	/// The group given an order: one chaser of <paramref name="steps"/> steps, each member on the
	/// next step of it.
	/// </summary>
	/// <remarks>
	/// Step reads off the existing order: member <c>i</c> is step <c>(i % steps) + 1</c>, so
	/// selecting the same lamps again does not reshuffle them. The binding, the blend and the
	/// picture lines are dropped; everything else a member carries is kept.
	/// </remarks>
	public static IReadOnlyList<LampElement> Assign(
		IReadOnlyList<LampElement> members,
		int steps = 4,
		double stepMilliseconds = 150)
	{
		var whyNot = WhyNot(members);
		if (whyNot is not null)
		{
			throw new ArgumentException(whyNot, nameof(members));
		}

		// Steps and the step time are not checked here. A steps value of zero makes the modulo
		// below throw DivideByZeroException.
		var chaser = new LampChaser { Steps = steps, StepMilliseconds = stepMilliseconds };

		var assigned = new List<LampElement>(members.Count);
		for (var index = 0; index < members.Count; index++)
		{
			// With six members and four steps, the steps run 1, 2, 3, 4, 1, 2. Every member gets
			// the same chaser values, differing only in Step.
			assigned.Add(members[index] with
			{
				Chaser = chaser with { Step = index % chaser.Steps + 1 },
				Lamp = Unbound,
				Blend = null,
				Lines = null,
			});
		}

		return assigned;
	}

	/// <summary>
	/// One lamp given a chaser position, which needs no group because there is no other lamp to
	/// take a step from.
	/// </summary>
	/// <remarks>
	/// Step 1, and everything per-lamp is dropped by the same argument as <see cref="Assign"/>.
	/// </remarks>
	public static LampElement AssignOne(LampElement lamp, int steps = 4, double stepMilliseconds = 150)
	{
		ArgumentNullException.ThrowIfNull(lamp);

		// Steps is taken as given, even when it is smaller than 1.
		return lamp with
		{
			Chaser = new LampChaser { Step = 1, Steps = steps, StepMilliseconds = stepMilliseconds },
			Lamp = Unbound,
			Blend = null,
			Lines = null,
		};
	}

	/// <summary>
	/// The group with its chasers removed.
	/// </summary>
	/// <remarks>
	/// A member without a chaser is returned as it is.
	/// </remarks>
	public static IReadOnlyList<LampElement> Release(IReadOnlyList<LampElement> members)
	{
		ArgumentNullException.ThrowIfNull(members);

		// This is a new list, but members that had no chaser are the same instances.
		return [.. members.Select(member => member.Chaser is null ? member : member with { Chaser = null })];
	}
}

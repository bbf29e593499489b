using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Sellaren.Core.Boards.Mpu4;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.Mpu4;

/// <param name="Credit">Where the credit is stored: one cell, or several starting with the lowest digit (rising).</param>
/// <param name="Bank">As <paramref name="Credit"/>, for the bank.</param> <param name="CashOut">The pending cash out;</param>
/// <param name="Start">The Start button.</param> <param name="Holds">The hold buttons, reels one to five.</param>
/// <param name="Collect">The collect button, if there is one.</param>
/// <param name="Coins">The denominations the mech accepts, in pence.</param>
/// <param name="PriceOfPlay">The price of play, in pence.</param>
/// <param name="Rules">The play rules, as a <see cref="Mpu4PlayRulesProfile"/>.
/// Null where the rules were not read.</param>
public sealed record Mpu4AutoplayProfile
{
	public required IReadOnlyList<Mpu4RamCellProfile> Credit { get; init; }
	public required IReadOnlyList<Mpu4RamCellProfile> Bank { get; init; }
	/// <summary>
	/// Optional; ToMap turns a null list into an empty array, so the map never holds a null
	/// cash-out.
	/// </summary>
	public IReadOnlyList<Mpu4RamCellProfile>? CashOut { get; init; }
	public required string Start { get; init; }
	public required IReadOnlyList<string> Holds { get; init; }
	/// <summary>
	/// Null means the machine has no collect button; ToMap leaves it null rather than parsing it.
	/// </summary>
	public string? Collect { get; init; }
	public required IReadOnlyList<int> Coins { get; init; }
	public required int PriceOfPlay { get; init; }
	/// <summary>
	/// Without rules, ToMap gives no other buttons. With rules, the rules' Roll switch is the only
	/// other button.
	/// </summary>
	public Mpu4PlayRulesProfile? Rules { get; init; }

	/// <summary>This profile as the core's map.</summary>
	public Mpu4AutoplayMap ToMap() => new()
	{
		Credit = Credit.Select(c => c.ToCell()).ToArray(),
		Bank = Bank.Select(c => c.ToCell()).ToArray(),
		CashOut = CashOut?.Select(c => c.ToCell()).ToArray() ?? [],
		Start = Mpu4Switch.Parse(Start),
		Holds = Holds.Select(Mpu4Switch.Parse).ToArray(),
		Collect = Collect is null ? null : Mpu4Switch.Parse(Collect),
		OtherButtons = Rules is null ? [] : [Mpu4Switch.Parse(Rules.Roll)],
		CoinsPence = Coins.ToArray(),
		PriceOfPlayPence = PriceOfPlay,
		Rules = Rules?.ToRules(),
	};
}

using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mpu6;

namespace Sellaren.Cabinet.Boards.Mpu6;

/// <summary>
/// Tops up the mpu6 hopper: open the cabinet door, answer the READ METERS prompt with
/// cancel, present the top-up key for a while, wait for TOPPED UP, then close the door.
/// </summary>
public sealed class Mpu6HopperTopUp : ICabinetTask
{
	/// <summary>Bit 0 of the monitor status is the cabinet door.</summary>
	private const byte DoorOpen = 1;

	/// <summary>The panel input that cancels the READ METERS prompt.</summary>
	private const int CancelInput = 7;

	/// <summary>Bound on the prompt wait.</summary>
	private const double PromptLimitMs = 90000;

	/// <summary>How long the cancel key stays held.</summary>
	private const double CancelMs = 300;

	/// <summary>How long to wait after the cancel key is released before the top-up key is presented.</summary>
	private const double BeforeKeyMs = 3000;

	/// <summary>How long the top-up key stays held before it is released.</summary>
	private const double KeyMs = 1500;

	/// <summary>How long to wait for the game to answer TOPPED UP before closing the door anyway.</summary>
	private const double ToppedUpLimitMs = 10000;

	/// <summary>How long to wait after the top-up key releases before the door closes.</summary>
	private const double BeforeDoorMs = 2000;

	private readonly Mpu6Board _board;
	private Step _step;
	private long _since;
	private bool _toppedUp;

	public string Status { get; private set; } = "Topping up the hopper: opening the door";

	public Mpu6HopperTopUp(Mpu6Board board)
	{
		_board = board ?? throw new ArgumentNullException(nameof(board));
	}

	/// <summary>
	/// Advances at most one step per call and returns true only once the door has closed. Each
	/// step's time is counted in core cycles from when the step began.
	/// </summary>
	public bool Tick(CabinetSession session)
	{
		ArgumentNullException.ThrowIfNull(session);
		var alpha = _board.Muxes.Count > 0 ? _board.Muxes[0].Alpha.Text : string.Empty;
		// This is the time since the last Next. At 16 MHz, 8,000,000 cycles is 500 ms.
		var elapsedMs = (_board.Cycles - _since) * 1000.0 / _board.Peripherals.CoreClockHz;
		switch (_step)
		{
			case Step.OpenDoor:
				_board.Monitor.Status |= DoorOpen;
				Next(Step.WaitForPrompt, "Topping up the hopper: waiting for READ METERS");
				break;
			case Step.WaitForPrompt:
				if (alpha.Contains("READ METERS", StringComparison.Ordinal))
				{
					session.Press(CancelInput);
					Next(Step.Cancel, "Topping up the hopper: answering READ METERS");
				}
				else if (elapsedMs > PromptLimitMs)
				{
					// If the prompt never shows within 90 s, the door is closed without the key
					// being touched.
					Next(Step.CloseDoor, "Hopper top-up: the game never asked READ METERS; door closed");
				}
				break;
			case Step.Cancel:
				if (elapsedMs >= CancelMs)
				{
					session.Release(CancelInput);
					// Keeps the current status; only the timer restarts.
					Next(Step.WaitBeforeKey, Status);
				}
				break;
			case Step.WaitBeforeKey:
				if (elapsedMs >= BeforeKeyMs)
				{
					// Present the top-up key on the one-wire reader.
					_board.Fpga.TopUpReader = (IMpu6OneWireDevice)_board.NewCell("TOPK");
					Next(Step.TouchKey, "Topping up the hopper: touching the top-up key");
				}
				break;
			case Step.TouchKey:
				// This is checked while the key is still held too, so a confirmation shown before
				// release is not missed.
				_toppedUp |= alpha.Contains("TOPPED UP", StringComparison.Ordinal);
				if (elapsedMs >= KeyMs)
				{
					_board.Fpga.TopUpReader = null;
					Next(Step.WaitForToppedUp, Status);
				}
				break;
			case Step.WaitForToppedUp:
				_toppedUp |= alpha.Contains("TOPPED UP", StringComparison.Ordinal);
				// Moves on as soon as TOPPED UP has been seen in either step, or after 10 s
				// regardless.
				if (_toppedUp || elapsedMs > ToppedUpLimitMs)
				{
					Next(Step.WaitBeforeDoor, "Topping up the hopper: closing the door");
				}
				break;
			case Step.WaitBeforeDoor:
				if (elapsedMs >= BeforeDoorMs)
				{
					Next(Step.CloseDoor, _toppedUp
						? "Hopper topped up; the game restarts"
						: "Hopper top-up: the game did not confirm it; door closed");
				}
				break;
			case Step.CloseDoor:
				// Clears only the door bit; the rest of the monitor status is left as it was.
				_board.Monitor.Status &= unchecked((byte)~DoorOpen);
				return true;
		}
		return false;
	}

	private void Next(Step step, string status)
	{
		_step = step;
		_since = _board.Cycles;
		Status = status;
	}

	private enum Step
	{
		OpenDoor,
		WaitForPrompt,
		Cancel,
		WaitBeforeKey,
		TouchKey,
		WaitForToppedUp,
		WaitBeforeDoor,
		CloseDoor,
	}
}

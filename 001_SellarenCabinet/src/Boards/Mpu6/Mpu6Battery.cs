using System.Buffers.Binary;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mpu6;

namespace Sellaren.Cabinet.Boards.Mpu6;

/// <summary>
/// The backup memory battery for the mpu6 board. Both memory windows are saved and loaded
/// as one 512 KiB image.
/// </summary>
public sealed class Mpu6Battery : ICabinetBattery
{
	private readonly Mpu6Board _board;

	public Mpu6Battery(Mpu6Board board)
	{
		_board = board ?? throw new ArgumentNullException(nameof(board));
	}

	/// <summary>The set's own factory image (Mpu6BoardSet.FactoryRam), used when nothing is saved.</summary>
	public byte[] SetImage { get; init; }

	/// <summary>Captures the board's saved state.</summary>
	public byte[] Capture()
	{
		using var stream = new MemoryStream();
		_board.SaveState(stream);
		return stream.ToArray();
	}

	/// <summary>
	/// Restores an image, or declines it. A 512 KiB image is the raw form: NVRAM is cleared
	/// and the image is copied into CS1. Anything else is a saved state for LoadState, and a
	/// bad one is reported by its message.
	/// </summary>
	public string Restore(ReadOnlySpan<byte> image)
	{
		// Only an image of exactly 512 KiB (524288 bytes) is read as a raw window image. Any other
		// length, shorter or longer, goes to LoadState.
		if (image.Length == 524288)
		{
			_board.Nvram.Clear();
			image.CopyTo(_board.Cs1);
			// Devices are wiped before the reset, so they come up with defaults rather than what
			// the previous session left.
			FactoryDevices();
			_board.Reset();
			return null;
		}
		try
		{
			_board.LoadState(image);
		}
		catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException
			or ArgumentException)
		{
			// Only these three failures come back as a message. Any other exception propagates to
			// the caller.
			return ex.Message;
		}
		// The reset runs only after a load that succeeded.
		_board.Reset();
		return null;
	}

	/// <summary>
	/// A reset with nothing saved: both windows cleared and the board reset.
	/// </summary>
	public void ClearAndReset()
	{
		_board.Nvram.Clear();
		_board.Cs1.Clear();
		FactoryDevices();
		_board.Reset();
	}

	/// <summary>
	/// Wipes each ccTalk device's RAM back to its power-on defaults and resets it, so a clear
	/// or set reset does not reload the device from the previous session.
	/// </summary>
	private void FactoryDevices()
	{
		foreach (var bus in _board.CcTalkBuses)
			foreach (var device in bus?.Devices ?? [])
			{
				device.RestoreFactoryMemory();
				device.Reset();
			}
	}

	/// <summary>The ccTalk coin mechs' credit and sorter counters live in the battery window.</summary>
	public void LoadCompanions(string batteryPath)
	{
	}

	/// <summary>Nothing to sidecar.</summary>
	public object CaptureCompanions() => null;

	/// <summary>Nothing to write.</summary>
	public void WriteCompanions(string batteryPath, object captured)
	{
	}
}

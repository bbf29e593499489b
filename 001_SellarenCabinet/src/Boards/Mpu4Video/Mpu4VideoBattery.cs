using Sellaren.Cabinet.Boards.Mpu4;
using Sellaren.Core.Boards.Mpu4Video;
using Sellaren.Layout.Boards.Mpu4;

namespace Sellaren.Cabinet.Boards.Mpu4Video;

/// <summary>
/// <see cref="ICabinetBattery"/> for the MPU4 video board: the same byte RAM image as
/// <see cref="Sellaren.Cabinet.Boards.Mpu4.Mpu4Battery"/>, but over <see cref="Mpu4VideoBoard"/>.
/// </summary>
public sealed class Mpu4VideoBattery : ICabinetBattery
{
	private readonly Mpu4VideoBoard _board;
	private readonly byte[]? _setImage;
	private Mpu4MeterReadings? _meterReadings;

	/// <summary>Wraps a booted board.</summary>
	/// <param name="imported">The meter board's imported readings, or null.</param>
	public Mpu4VideoBattery(Mpu4VideoBoard board, Mpu4MeterReadings? imported)
	{
		_meterReadings = imported;
		_board = board ?? throw new ArgumentNullException(nameof(board));
		// Fixed at construction from the imported readings; null when none were imported.
		TargetPercent = _meterReadings?.TargetPercent;
	}

	public int? TargetPercent { get; }
	/// <summary>Carries the bundle's battery; same fit as <see cref="Mpu4Battery.SetImage"/>.</summary>
	public byte[]? SetImage
	{
		get => _setImage;
		// The bundle's image is fitted to the board's 2048 bytes when it is set.
		init => _setImage = RamBattery.Fit(value, 2048);
	}

	public byte[] Capture() => [.. _board.Main.Ram];

	public string? Restore(ReadOnlySpan<byte> image)
	{
		// Only an exact 2048-byte image loads. The returned text is the reason for refusing; null
		// means it loaded.
		if (image.Length != 2048)
			return $"it is {image.Length} bytes, not the board's {2048}.";
		_board.Main.LoadRam(image);
		// The reset comes after the load, so the game restarts from the restored RAM.
		_board.Reset();
		return null;
	}

	/// <summary>Hard power-on: the RAM clears and the game boots cold.</summary>
	public void ClearAndReset()
	{
		_board.Main.LoadRam([]);
		_board.Reset();
	}

	// The video board has reels too, so the meters are the same mechanical odometer as the
	// MPU4 (saves to the odometer file) - the shared helper.
	public void LoadCompanions(string batteryPath)
	{
		// An exported odometer file wins over the imported readings. With neither, the meters keep
		// their current steps.
		if (Mpu4CabinetMeters.Load(Mpu4CabinetMeters.FilePath(batteryPath)) is { } exported)
			_board.Main.Meters.Restore(exported);
		else if (_meterReadings != null)
			_board.Main.Meters.Restore(Mpu4CabinetMeters.Steps(_meterReadings));
	}
	public object CaptureCompanions() => _board.Main.Meters.Steps.ToArray();
	public void WriteCompanions(string batteryPath, object captured)
	{
		// Anything other than the long[] from CaptureCompanions is ignored and nothing is written.
		if (captured is long[] meters) Mpu4CabinetMeters.Save(Mpu4CabinetMeters.FilePath(batteryPath), meters);
	}
}

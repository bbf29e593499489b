/*
 * Keeps an MPU4 plasma board's battery state: captures and restores its 2048-byte RAM image and
 * carries the meter steps alongside it. Meter steps load from the odometer file derived from the
 * battery path, falling back to imported readings, and are saved back to that file.
 */
using Sellaren.Core.Boards.Mpu4Plasma;
using Sellaren.Layout.Boards.Mpu4;

namespace Sellaren.Cabinet.Boards.Mpu4Plasma;

public sealed class Mpu4PlasmaBattery : ICabinetBattery
{
	private readonly Mpu4PlasmaBoard _board;
	private readonly byte[]? _setImage;
	private Mpu4MeterReadings? _meterReadings;

	public Mpu4PlasmaBattery(Mpu4PlasmaBoard board, Mpu4MeterReadings? imported)
	{
		_meterReadings = imported;
		_board = board ?? throw new ArgumentNullException(nameof(board));
		TargetPercent = _meterReadings?.TargetPercent;
	}

	public int? TargetPercent { get; }
	public byte[]? SetImage
	{
		get => _setImage;
		// Passes the set's image through RamBattery.Fit against the board's 2048 bytes.
		init => _setImage = RamBattery.Fit(value, 2048);
	}

	public byte[] Capture() => [.. _board.Main.Ram];

	public string? Restore(ReadOnlySpan<byte> image)
	{
		// A wrong-sized image is refused with a message and the RAM is left as it was; null means
		// it was restored.
		if (image.Length != 2048)
			return $"it is {image.Length} bytes, not the board's {2048}.";
		_board.Main.LoadRam(image);
		_board.Reset();
		return null;
	}

	public void ClearAndReset()
	{
		_board.Main.LoadRam([]);
		_board.Reset();
	}

	// The MPU4 plasma board has reels too, so the meters are the same mechanical odometer as the
	// MPU4 (saves to the odometer file) - the shared helper.
	public void LoadCompanions(string batteryPath)
	{
		// An exported odometer file wins, and imported readings apply only when no file loads.
		if (Sellaren.Cabinet.Boards.Mpu4.Mpu4CabinetMeters.Load(Sellaren.Cabinet.Boards.Mpu4.Mpu4CabinetMeters.FilePath(batteryPath)) is { } exported)
			_board.Main.Meters.Restore(exported);
		else if (_meterReadings != null)
			_board.Main.Meters.Restore(Sellaren.Cabinet.Boards.Mpu4.Mpu4CabinetMeters.Steps(_meterReadings));
	}
	/// <summary>
	/// Copies the steps out as the array WriteCompanions expects; it ignores any other type.
	/// </summary>
	public object CaptureCompanions() => _board.Main.Meters.Steps.ToArray();
	public void WriteCompanions(string batteryPath, object captured)
	{
		if (captured is long[] meters) Sellaren.Cabinet.Boards.Mpu4.Mpu4CabinetMeters.Save(Sellaren.Cabinet.Boards.Mpu4.Mpu4CabinetMeters.FilePath(batteryPath), meters);
	}
}

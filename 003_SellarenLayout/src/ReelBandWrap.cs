namespace Sellaren.Layout;

/// <summary>
/// The infinite band: every strip is laid out as <see cref="CopiesNeeded"/> copies of its
/// signature end to end. Pure reel arithmetic, no drawing.
/// </summary>
public static class ReelBandWrap
{
  /// <summary>Copies of the signature a band needs so any visible slot position lands on a real
  /// symbol: <c>max(2, ceil(symbolsInView / stops) + 2)</c>; 2 when there are no stops.</summary>
  public static int CopiesNeeded(double symbolsInView, int stops) =>
    stops > 0 ? System.Math.Max(2, (int)System.Math.Ceiling(System.Math.Max(0.0, symbolsInView) / stops) + 2) : 2;

  /// <summary>Where a strip's tile 0 sits. Symbol <paramref name="fraction"/> of the stop is
  /// centred on <paramref name="centreTop"/>, shifted by the phase <paramref name="offset"/>;
  /// the result is folded into <c>[-pitch*stops, 0)</c>.</summary>
  public static double StripTop(
    double fraction,
    double pitch,
    int stops,
    double centreTop,
    double offset
  )
  {
    double top = centreTop + (fraction + offset) * pitch;
    double period = stops * pitch;
    // A zero or negative period, or a non-finite top, returns top unfolded.
    if (period <= 0.0 || double.IsNaN(top) || double.IsInfinity(top))
      return top;
    // % keeps the dividend's sign; moving non-negative results down by one period lands in
    // [-period, 0).
    double wrapped = top % period;
    // Example: stops 5, pitch 100: top 280 and top -720 both give -220; top 0 gives -500.
    return wrapped >= 0 ? wrapped - period : wrapped;
  }
}

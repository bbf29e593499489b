using System.Text.Json.Serialization;

namespace Sellaren.Layout;

/// <summary>
/// Moving chase light on a physical lamp frame.
/// </summary>
public sealed record LampChaser
{
    /// <summary>Default chase states.</summary>
    public const int DefaultSteps = 4;

    /// <summary>Default milliseconds between chase states.</summary>
    public const double DefaultStepMilliseconds = 150d;

    /// <summary>Minimum chase states.</summary>
    public const int MinimumSteps = 2;

    /// <summary>Maximum chase states.</summary>
    public const int MaximumSteps = 32;

    /// <summary>Minimum milliseconds between chase states.</summary>
    public const double MinimumStepMilliseconds = 20d;

    private readonly int _step;
    private readonly int _steps;
    private readonly double _stepMilliseconds;

    /// <summary>Default chase.</summary>
    public LampChaser()
    {
        // Serialized chases that omit fields keep these defaults, since the init setters only run
        // for values present.
        _step = 1;
        _steps = DefaultSteps;
        _stepMilliseconds = DefaultStepMilliseconds;
    }

    /// <summary>One-based position within a chase of <see cref="Steps"/> states.</summary>
    public int Step
    {
        get => _step;
        // Step is not capped at Steps; IsLitAt wraps it, so Step 5 of 4 lights with Step 1.
        init => _step = Math.Max(1, value);
    }

    /// <summary>Total chase states, clamped to <see cref="MinimumSteps"/>..<see cref="MaximumSteps"/>.</summary>
    public int Steps
    {
        get => _steps;
        init => _steps = Math.Clamp(value, MinimumSteps, MaximumSteps);
    }

    /// <summary>Milliseconds between chase states.</summary>
    [JsonPropertyName("stepMs")]
    public double StepMilliseconds
    {
        get => _stepMilliseconds;
        // NaN or infinite input falls back to the default; a finite 5 rises to 20.
        init => _stepMilliseconds = double.IsFinite(value)
            ? Math.Max(MinimumStepMilliseconds, value)
            : DefaultStepMilliseconds;
    }

    /// <summary>
    /// Returns the chase state for <paramref name="elapsedMilliseconds"/>, stepping with elapsed
    /// time and wrapping at <see cref="Steps"/>.
    /// </summary>
    public int CountAt(double elapsedMilliseconds)
    {
        // Zero, negative or non-finite times report the first state.
        if (!double.IsFinite(elapsedMilliseconds) || elapsedMilliseconds <= 0d)
        {
            return 0;
        }

        // Steps is at least 2 and StepMilliseconds at least 20, so neither divisor is zero. 700 ms
        // at 150 ms floors to 4, and 4 % 4 gives 0.
        return (int)(Math.Floor(elapsedMilliseconds / StepMilliseconds) % Steps);
    }

    /// <summary>
    /// Returns whether this lamp is lit at <paramref name="elapsedMilliseconds"/>.
    /// </summary>
    public bool IsLitAt(double elapsedMilliseconds) => (Step - 1) % Steps == CountAt(elapsedMilliseconds);
}

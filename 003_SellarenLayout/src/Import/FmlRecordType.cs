namespace Sellaren.Layout.Import;

/// <summary>The component type codes the boards look for by role, in the codes of <see cref="FmlStreamReader.Types"/>.</summary>
public static class FmlRecordType
{
    /// <summary>A two-state switch; its first own property is 1 when it was saved closed.</summary>
    public const int Button = FmlStreamReader.Types.Switch;

    /// <summary>An activate switch of an ADM layout, held the same way.</summary>
    public const int AdmActivate = FmlStreamReader.Types.Switch;

    /// <summary>A push button, such as the START button.</summary>
    public const int Start = FmlStreamReader.Types.Button;

    /// <summary>A lamp that is also a button: a terminal on the panel.</summary>
    public const int Terminal = FmlStreamReader.Types.Lamp;

    /// <summary>An LED dot matrix.</summary>
    public const int Led = FmlStreamReader.Types.LedDotMatrix;
}

/// <summary>Figures the layout diagnostics compare a layout's reels against.</summary>
public static class FmlLayoutDiagnostics
{
    /// <summary>The half steps one turn of a machine's reel takes, as <see cref="ReelStripTheme.HalfStepsPerTurn"/>.</summary>
    public const int MachineSteps = 96;
}

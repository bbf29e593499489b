using System.Collections.Generic;
using Sellaren.Layout;

namespace Sellaren.Cabinet;

/// <summary>
/// A group of diagnostics meter rows under an optional heading.
/// </summary>
public sealed record DiagnosticsMeterBlock(string? Heading, IReadOnlyList<DiagnosticsMeterRow> Rows);

/// <summary>
/// One diagnostics meter row: a label with its lifetime and session values.
/// </summary>
public sealed record DiagnosticsMeterRow(
    string Label,
    long? Lifetime,
    long? Session,
    DiagnosticsUnit Unit,
    string? ToolTip = null);

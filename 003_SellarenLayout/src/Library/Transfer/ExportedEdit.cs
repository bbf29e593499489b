namespace Sellaren.Layout.Library.Transfer;

/// <summary>
/// A corrected field as exported: its subject, the field's name, the value and when it was edited.
/// </summary>
public sealed record ExportedEdit(string Subject, string Field, string Value, DateTime EditedUtc);

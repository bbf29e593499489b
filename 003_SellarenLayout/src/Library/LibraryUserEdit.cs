namespace Sellaren.Layout.Library;

/// <summary>One edited field for one subject.</summary>
public sealed record LibraryUserEdit(string Subject, LibraryEditField Field, string Value, DateTime EditedUtc);

namespace Sellaren.Layout.Library;

/// <summary>How sure the source of a library field is.</summary>
public enum FieldConfidence
{
    /// <summary>Read from a source that may be mistaken.</summary>
    Found,
    /// <summary>Offered by the catalogue on a whole match.</summary>
    Suggested,
    /// <summary>Every source agreed.</summary>
    Unanimous,
    /// <summary>The operator or the file itself settled it.</summary>
    Confirmed,
    /// <summary>Known outright.</summary>
    Known,
}

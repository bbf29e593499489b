namespace Sellaren.Layout.Import.Dfm;

/// <summary>An identifier value of a form stream, such as a named colour (<c>clBtnFace</c>) or an enumeration member.</summary>
public sealed record DfmIdent(string Name);

/// <summary>
/// One component of a form stream: its class, its name, its properties in stream order (nested
/// properties under dotted names such as <c>Font.Name</c>) and the components it holds.
/// </summary>
public sealed class DfmComponent
{
    private readonly IReadOnlyList<KeyValuePair<string, object?>> _properties;

    public DfmComponent(string className, string name, IReadOnlyList<KeyValuePair<string, object?>> properties, IReadOnlyList<DfmComponent> children)
    {
        ClassName = className;
        Name = name;
        _properties = properties;
        Children = children;
    }

    /// <summary>The component's class, such as <c>TLabel</c>.</summary>
    public string ClassName { get; }

    /// <summary>The component's own name.</summary>
    public string Name { get; }

    /// <summary>The components this one holds, in stream order.</summary>
    public IReadOnlyList<DfmComponent> Children { get; }

    /// <summary>A property's value, or null where the component does not carry it. Names compare ignoring case, as the form's language does.</summary>
    public object? Get(string property) =>
        _properties.FirstOrDefault(p => string.Equals(p.Key, property, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>An integer property, or <paramref name="fallback"/> where it is absent or not an integer.</summary>
    public long Int(string property, long fallback) => Get(property) is long value ? value : fallback;

    /// <summary>A true/false property, or <paramref name="fallback"/> where it is absent.</summary>
    public bool Bool(string property, bool fallback) => Get(property) is bool value ? value : fallback;

    /// <summary>A text property, or null where it is absent. An identifier reads as its name.</summary>
    public string? Text(string property) => Get(property) switch
    {
        string text => text,
        DfmIdent ident => ident.Name,
        _ => null,
    };

    /// <summary>A binary property's bytes, or null where it is absent.</summary>
    public byte[]? Binary(string property) => Get(property) as byte[];
}

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// One Pluto 6 card element's per-layout appearance override: it changes
/// the appearance of one specific element, named by its ElementId.
///
/// Unknown fields are kept verbatim in <see cref="ExtensionData"/>, so an
/// override written by a newer tool round-trips.
/// </summary>
public sealed record SkinElementOverride
{
    /// <summary>
    /// Stays empty rather than null when the field is absent from the JSON.
    /// </summary>
    public string ElementId {
        get;
        init;
    } = "";

    /// <summary>
    /// The kind of element this names; which element the override applies
    /// to is decided by its <see cref="ElementId"/>.
    /// </summary>
    public string Kind {
        get;
        init;
    } = "";

    /// <summary>
    /// The appearance slots for this one element.
    /// </summary>
    public IReadOnlyDictionary<string, System.Text.Json.JsonElement> Visuals {
        // Slot values stay raw JsonElements, so this record does not interpret them. Slot names
        // compare ordinally, so case matters.
        get;
        init;
    } = new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.Ordinal);

    /// <summary>
    /// Any field this version does not recognise, kept verbatim for a
    /// round trip through a newer tool.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public IDictionary<string, System.Text.Json.JsonElement>? ExtensionData {
        get;
        init;
    }

    public override string ToString() {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append("SkinElementOverride");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder)) {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder) {
        // Throws InsufficientExecutionStackException instead of overflowing the stack when nested
        // printing runs too deep.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("ElementId = ");
        builder.Append((object)this.ElementId);
        builder.Append(", Kind = ");
        builder.Append((object)Kind);
        builder.Append(", Visuals = ");
        // Dictionaries print their type name here, not their entries.
        builder.Append(Visuals);
        builder.Append(", ExtensionData = ");
        builder.Append(ExtensionData);
        return true;
    }
}

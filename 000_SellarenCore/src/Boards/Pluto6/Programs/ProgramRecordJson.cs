using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sellaren.Core.Boards.Pluto6.Programs;

/// <summary>A program record's JSON form: camel-case names, absent members left out.</summary>
public static class ProgramRecordJson
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Reads a record.</summary>
    /// <exception cref="JsonException">The text is not a record.</exception>
    public static ProgramRecord Deserialize(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        return JsonSerializer.Deserialize<ProgramRecord>(json, Options)
            ?? throw new JsonException("The program record is null.");
    }

    /// <summary>Writes a record.</summary>
    public static string Serialize(ProgramRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return JsonSerializer.Serialize(record, Options);
    }
}

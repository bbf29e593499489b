using System.Text.Json;
using System.Text.Json.Nodes;
using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Layout.Devices;

/// <summary>A device fitment assembled from the catalogue and one presence document.</summary>
public sealed record DeviceFitment(string Id, DeviceKind Kind, JsonElement Settings, JsonElement Connection)
{
    /// <summary>The connection's interface — the property that says where its data comes from.</summary>
    public string Interface => Connection.ValueKind == JsonValueKind.Object
                               && Connection.TryGetProperty("interface", out var v)
                               && v.ValueKind == JsonValueKind.String
                                   ? v.GetString() ?? string.Empty
                                   : string.Empty;

    /// <summary>The connection as the strategies read it: every point under its dotted name, the interface name itself (an identity, never a point) removed.</summary>
    public DeviceConnection ToConnection()
    {
        var points = new Dictionary<string, string>(StringComparer.Ordinal);
        // A connection that is not an object gives no points.
        if (Connection.ValueKind == JsonValueKind.Object)
            Flatten(Connection, prefix: null, points);
        // Only the top-level "interface" key is dropped; a nested one such as "a.interface" stays
        // a point.
        points.Remove("interface");
        return new DeviceConnection(Interface, points);
    }

    /// <summary>Build a fitment from a typed connection (what a pipeline builder holds before it reaches the store). Nested names are rebuilt from their dotted points.</summary>
    public static DeviceFitment Create(string id, DeviceKind kind, JsonElement settings, DeviceConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var root = new JsonObject { ["interface"] = connection.Interface };
        // Ordinal key order makes the built document come out the same for the same points.
        foreach (var (key, val) in connection.Points.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var parts = key.Split('.');
            JsonObject node = root;
            for (var i = 0; i < parts.Length - 1; i++)
                node = (node[parts[i]] as JsonObject) ?? (JsonObject)(node[parts[i]] = new JsonObject())!;
            // Every value is written as a JSON string, so a number read as "5" comes back as "5",
            // not 5. For example, "serial.port" = "COM3" becomes {"serial":{"port":"COM3"}}.
            node[parts[^1]] = val;
        }
        return new DeviceFitment(id, kind, settings, JsonSerializer.SerializeToElement(root));
    }

    /// <summary>The document, flattened: nested objects join their keys with a dot, scalars become points.</summary>
    private static void Flatten(JsonElement element, string? prefix, Dictionary<string, string> points)
    {
        foreach (var property in element.EnumerateObject())
        {
            var key = prefix is null ? property.Name : prefix + "." + property.Name;
            // Null and array values match no case, so they yield no point.
            switch (property.Value.ValueKind)
            {
                case JsonValueKind.Object:
                    Flatten(property.Value, key, points);
                    break;
                case JsonValueKind.String:
                    points[key] = property.Value.GetString() ?? string.Empty;
                    break;
                case JsonValueKind.Number:
                case JsonValueKind.True:
                case JsonValueKind.False:
                    // The raw text keeps the number as written, so 1.50 stays "1.50", and true
                    // becomes "true".
                    points[key] = property.Value.GetRawText();
                    break;
            }
        }
    }
}

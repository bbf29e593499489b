using System.Text.Json;

namespace Sellaren.Layout.Import.Fml;

/// <summary>
/// Finds the description a SelriDor project wrote of the layout it built (<see cref="SelriDorGenerated"/>),
/// kept beside the layout file under the same name with a <c>.json</c> extension.
/// </summary>
public static class SelriDorSidecar
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>The sidecar's description, or null where there is none or it cannot be read; <paramref name="warning"/> says why it could not.</summary>
    public static SelriDorGenerated? TryLoadFor(string layoutPath, out string? warning)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(layoutPath);
        warning = null;
        var path = Path.ChangeExtension(layoutPath, ".json");
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<SelriDorGenerated>(File.ReadAllText(path), Options);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            warning = $"the SelriDor sidecar {Path.GetFileName(path)} could not be read ({e.Message}); the layout is imported without it";
            return null;
        }
    }
}

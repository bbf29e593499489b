/*
 * Keeps an editable copy of a cabinet's device fitments, taken from the manifest or, when the
 * manifest has none, from the catalogue's defaults for the board set. Callers add, remove, rename
 * and reconfigure devices by id through Find and Replace, and the catalogue decides which kinds,
 * interfaces and connection points are allowed. A text digest taken when the editor opens lets
 * Changed and Apply tell whether anything differs. Apply validates only an edited fitment and
 * returns a manifest copy carrying the new device list.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Json;
using Sellaren.Layout.Bundles;

namespace Sellaren.Layout.Devices;

/// <summary>
/// One settings property as offered for editing; Text is the plain string for a JSON string and the
/// raw JSON text for any other kind.
/// </summary>
public sealed record SettingField(string Name, JsonValueKind Kind, string Text);

/// Editing a fitment before it is saved.
public sealed class FitmentEditor
{
    private readonly IDeviceCatalogue _catalogue;
    private readonly Sellaren.Layout.Bundles.IBoardSet _set;
    private readonly List<DeviceFitment> _devices;
    /// <summary>
    /// Digest of the fitment as opened; because Changed compares digests, undoing an edit by hand
    /// makes the fitment count as unchanged again.
    /// </summary>
    private readonly string _original;

    public FitmentEditor(IDeviceCatalogue catalogue, LayoutManifest manifest, Sellaren.Layout.Bundles.IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(manifest);
        _catalogue = catalogue;
        _set = set;
        _devices = (CabinetFitment.Read(manifest) ?? catalogue.DefaultFitment(set)).Devices.ToList();
        _original = Digest();
    }

    public IReadOnlyList<DeviceFitment> Devices => _devices;

    public IReadOnlyList<DeviceKind> Kinds => _catalogue.Kinds;

    /// Whether anything changed since the fitment was opened.
    public bool Changed => Digest() != _original;

    public IReadOnlyList<string> Interfaces(DeviceKind kind) => _catalogue.Interfaces(kind);

    public IReadOnlyList<ConnectionPoint> Points(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return _catalogue.Points(device.Kind, device.Interface);
    }

    /// Fits a device of a kind, on the given interface or the first one the cabinet offers.
    public DeviceFitment Add(DeviceKind kind, string? iface = null)
    {
        var interfaces = _catalogue.Interfaces(kind);
        // A kind is refused when the catalogue does not list it or when it lists no interface for
        // it.
        if (!_catalogue.Kinds.Contains(kind) || interfaces.Count == 0)
        {
            throw new InvalidOperationException($"This cabinet cannot carry a {kind}.");
        }
        iface ??= interfaces[0];
        if (!interfaces.Contains(iface))
        {
            throw new InvalidOperationException($"This cabinet has no '{iface}' interface for a {kind}.");
        }

        // The catalogue's default device is kept as is except for its id, which FreeId makes
        // unique among the fitted devices.
        var fresh = _catalogue.Default(kind, iface, _set) with { Id = FreeId(kind) };
        _devices.Add(fresh);
        return fresh;
    }

    /// <summary>
    /// Removes every device with that id and returns false when there was none.
    /// </summary>
    public bool Remove(string id) => _devices.RemoveAll(d => d.Id == id) > 0;

    public void Rename(string id, string newId)
    {
        newId = newId.Trim();
        if (newId.Length == 0)
        {
            throw new InvalidOperationException("A device needs an id.");
        }
        // Renaming a device to its own id passes this check; an unknown id is only reported by
        // Replace after the new id has passed both checks.
        if (newId != id && _devices.Any(d => d.Id == newId))
        {
            throw new InvalidOperationException($"The id '{newId}' is already used.");
        }
        Replace(id, d => d with { Id = newId });
    }

    public void SetInterface(string id, string iface)
    {
        var device = Find(id);
        if (!_catalogue.Interfaces(device.Kind).Contains(iface))
        {
            throw new InvalidOperationException($"This cabinet has no '{iface}' interface for a {device.Kind}.");
        }
        // The whole connection is replaced with the catalogue default for the new interface, so
        // point assignments made earlier are dropped while settings stay.
        var fresh = _catalogue.Default(device.Kind, iface, _set);
        Replace(id, d => d with { Connection = fresh.Connection });
    }

    public void SetPoint(string id, string role, string point)
    {
        var device = Find(id);
        var connection = device.ToConnection();
        // Copies the existing points and adds or overwrites the one role, keeping the current
        // interface; the catalogue's point list is not checked here.
        var points = new Dictionary<string, string>(connection.Points, StringComparer.Ordinal) { [role] = point };
        Replace(id, d => DeviceFitment.Create(d.Id, d.Kind, d.Settings, new DeviceConnection(connection.Interface, points)));
    }

    public IReadOnlyList<SettingField> Fields(string id)
    {
        var settings = Find(id).Settings;
        // Settings that are not a JSON object offer no editable fields.
        if (settings.ValueKind != JsonValueKind.Object)
        {
            return Array.Empty<SettingField>();
        }
        var fields = new List<SettingField>();
        fields.AddRange(settings.EnumerateObject().Select(p => new SettingField(p.Name, p.Value.ValueKind, FieldText(p.Value))));
        return new ReadOnlyList<SettingField>(fields);
    }

    /// Sets one field, typed as it was before; a new field is a string.
    public void SetSetting(string id, string name, string text)
    {
        var device = Find(id);
        // Works on a freshly parsed node tree; settings that are not an object are replaced by a
        // new object holding only this field.
        var settings = device.Settings.ValueKind == JsonValueKind.Object
            ? (JsonObject)JsonNode.Parse(device.Settings.GetRawText())!
            : new JsonObject();
        // The field keeps the JSON kind of its old value; a missing or null value makes it a
        // string.
        var kind = settings.TryGetPropertyValue(name, out var old) && old is not null
            ? JsonSerializer.SerializeToElement(old).ValueKind
            : JsonValueKind.String;
        // Whole numbers below 1e15 in size are stored as integers and anything else as a double,
        // so "12" gives 12 and "2.5" gives 2.5. A parse failure throws before Replace runs, so the
        // device is left unchanged.
        settings[name] = kind switch
        {
            JsonValueKind.Number => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                ? (Math.Floor(n) == n && Math.Abs(n) < 1e15 ? JsonValue.Create((long)n) : JsonValue.Create(n))
                : throw new FormatException($"'{name}' needs a number."),
            JsonValueKind.True or JsonValueKind.False => bool.TryParse(text, out var b)
                ? JsonValue.Create(b)
                : throw new FormatException($"'{name}' needs true or false."),
            JsonValueKind.Object or JsonValueKind.Array => JsonNode.Parse(text) ?? throw new FormatException($"'{name}' needs JSON."),
            _ => JsonValue.Create(text),
        };
        var replacement = JsonSerializer.SerializeToElement(settings);
        Replace(id, d => d with { Settings = replacement });
    }

    /// The issues of the current fitment, per device and across the cabinet.
    public IReadOnlyList<FitmentIssue> Validate()
    {
        var issues = new List<FitmentIssue>();
        foreach (var device in _devices)
        {
            var issue = _catalogue.Validate(device);
            if (issue is not null)
            {
                issues.Add(issue);
            }
        }
        // Per-device issues come first, followed by the issues that only appear across the whole
        // cabinet.
        issues.AddRange(new CabinetFitment(_devices).Validate(_catalogue));
        return issues;
    }

    /// The manifest with the edited fitment.
    public LayoutManifest Apply(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // An unedited fitment is not validated, so a manifest that already fails validation still
        // passes through.
        if (!Changed)
        {
            // Untouched: the manifest goes out as it came in.
            return manifest;
        }
        var issues = Validate();
        if (issues is { Count: > 0 })
        {
            // Every issue is reported in one message as "id: message" entries joined by "; ".
            throw new InvalidOperationException(string.Join("; ", issues.Select(i => $"{i.DeviceId}: {i.Message}")));
        }
        return manifest with { DevicesForJson = new EquatableList<DeviceFitment>(_devices.ToArray()) };
    }

    private DeviceFitment Find(string id) => _devices.FirstOrDefault(d => d.Id == id) ?? throw new InvalidOperationException($"No device '{id}' is fitted.");

    private void Replace(string id, Func<DeviceFitment, DeviceFitment> change)
    {
        var at = _devices.FindIndex(d => d.Id == id);
        if (at < 0)
        {
            throw new InvalidOperationException($"No device '{id}' is fitted.");
        }
        _devices[at] = change(_devices[at]);
    }

    private string FreeId(DeviceKind kind)
    {
        // The stem is the kind's name with a lower-case first letter; for example DipBank gives
        // "dipBank", then "dipBank1", "dipBank2" and so on until one is free.
        var stem = char.ToLowerInvariant(kind.ToString()[0]) + kind.ToString()[1..];
        for (var i = 0; ; i++)
        {
            var candidate = i == 0 ? stem : stem + i.ToString(CultureInfo.InvariantCulture);
            if (_devices.All(d => d.Id != candidate))
            {
                return candidate;
            }
        }
    }

    private static string FieldText(JsonElement value)
        => value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.GetRawText();

    /// <summary>
    /// Joins id, kind, raw settings and raw connection per device in list order, so reordering the
    /// same devices also counts as a change.
    /// </summary>
    private string Digest()
        => string.Join("\n", _devices.Select(d => $"{d.Id}|{d.Kind}|{d.Settings.GetRawText()}|{d.Connection.GetRawText()}"));
}

public sealed record FitmentIssue(string DeviceId, string Message);

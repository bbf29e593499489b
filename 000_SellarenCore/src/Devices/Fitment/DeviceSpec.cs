namespace Sellaren.Core.Devices.Fitment;

/// <summary>
/// One fitted device as a board uses it: its id, its kind, its settings
/// (a <c>ReelSettings</c>, <c>HopperSettings</c>, <c>CoinMechSettings</c>...
/// as the kind says) and its connection.
/// </summary>
public sealed record DeviceSpec(string Id, DeviceKind Kind, object Settings, DeviceConnection Connection)
{
    /// <summary>The settings as the type the kind carries.</summary>
    /// <exception cref="InvalidCastException">The settings are of another type.</exception>
    public T SettingsAs<T>() => Settings is T settings
        ? settings
        : throw new InvalidCastException($"Device '{Id}' ({Kind}) carries {Settings?.GetType().Name ?? "no settings"}, not {typeof(T).Name}.");
}

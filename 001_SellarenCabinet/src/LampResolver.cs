using Sellaren.Layout;

namespace Sellaren.Cabinet;

/// <summary>Resolves a publisher lamp binding to the cabinet/game-neutral identity used by UI and runtime.</summary>
public static class LampResolver
{
    public static LampRef Resolve(LampBinding? binding)
    {
        if (binding is null)
        {
            return LampRef.None;
        }

        // The order matters: an LED number wins over a name, and a name wins over port and bit.
        if (binding.Led is { } number)
        {
            return LampRef.ForLed(number);
        }

        if (binding.Name is { } name)
        {
            return new LampRef(-1, name);
        }

        // For example, port 2, bit 3 is slot 19.
        return new LampRef(binding.Port * 8 + binding.Bit, null);
    }
}

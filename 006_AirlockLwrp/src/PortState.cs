namespace Airlock.Lwrp;

/// <summary>
/// One GPIO port's state as reported on the wire. Five pins, indexed 0–4 in wire order.
/// <see cref="Levels"/> is bit i high for a high level (low for a low level) and
/// <see cref="Changed"/> is bit i high when that pin changed since the last report ("l"/"h" =
/// low/high level, "L"/"H" = low/high with changed bit). Wire order is always pin0..pin4.
/// </summary>
public readonly record struct PortState(byte Levels, byte Changed)
{
    /// <summary>The number of pins on a port.</summary>
    public const int PinCount = 5;

    /// <summary>True when the pin's level is high.</summary>
    public bool IsHigh(int pin) => ((Levels >> pin) & 1) != 0;

    /// <summary>True when the pin's level is low.</summary>
    public bool IsLow(int pin) => !IsHigh(pin);

    /// <summary>True when the pin changed since the last report.</summary>
    public bool IsChanged(int pin) => ((Changed >> pin) & 1) != 0;

    /// <summary>True when the pin changed and is now high (a rising edge).</summary>
    public bool IsRising(int pin) => IsChanged(pin) && IsHigh(pin);

    /// <summary>True when the pin changed and is now low (a falling edge).</summary>
    public bool IsFalling(int pin) => IsChanged(pin) && IsLow(pin);

    /// <summary>A copy with the changed bits cleared — convenient for comparing settled inputs.</summary>
    public PortState Settled => this with { Changed = 0 };

    /// <summary>Parses a 5-character "lhLH" run (pin0..pin4 in wire order).</summary>
    public static bool TryParse(ReadOnlySpan<char> s, out PortState state)
    {
        state = default;
        // Only an exact five-character run parses; shorter or longer input leaves state as
        // default.
        if (s.Length != PinCount) return false;
        byte levels = 0, changed = 0;
        for (int i = 0; i < PinCount; i++)
        {
            switch (s[i])
            {
                case 'l': break;
                // Pin i maps to bit i. For example, "hLlHl" gives Levels 9 (bits 0 and 3) and
                // Changed 10 (bits 1 and 3); bits 5–7 stay zero.
                case 'h': levels |= (byte)(1 << i); break;
                case 'L': changed |= (byte)(1 << i); break;
                case 'H': levels |= (byte)(1 << i); changed |= (byte)(1 << i); break;
                // Any other character, including whitespace, rejects the whole run.
                default: return false;
            }
        }
        state = new PortState(levels, changed);
        return true;
    }

    /// <summary>Renders the 5-character wire form ("lhLH" per pin into pin0..pin4).</summary>
    public override string ToString()
    {
        // Only bits 0–4 are rendered, so higher bits set through the constructor do not appear,
        // and parsing the output drops them.
        Span<char> s = stackalloc char[PinCount];
        for (int i = 0; i < PinCount; i++)
            s[i] = (IsHigh(i), IsChanged(i)) switch
            {
                (false, false) => 'l',
                (true, false) => 'h',
                (false, true) => 'L',
                (true, true) => 'H'
            };
        return new string(s);
    }
}

using System;

namespace Airlock.Control;

/// <summary>GPIO outputs and input edge events.</summary>
public interface IGpioPort
{
    /// <summary>
    /// Sets output gpo on or off; inputs arrive through InputEdge.
    /// </summary>
    void SetOutput(int gpo, bool state);
    /// <summary>Raised on input transitions.</summary>
    event Action<int, bool> InputEdge;
}

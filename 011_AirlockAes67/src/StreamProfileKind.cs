/*
 * Enumerates the three stream profile kinds, numbered zero through two.
 */
namespace Airlock.Aes67;

public enum StreamProfileKind
{
    Aes67 = 0,
    LivewireLive = 1,
    LivewireStandard = 2,
}

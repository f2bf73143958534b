/*
 * Loads a pending activation as a string, and clears it.
 */
namespace Airlock.Control;

public interface IPendingActivationStore
{
    string Load();

    void Clear();
}

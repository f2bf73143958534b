namespace Airlock.Control;

/// <summary>
/// Factory reset. Confirm must be the literal "RESET"; Categories names what to clear (see
/// <see cref="Db.ResetCategories"/>), none or "everything" clears all.
/// </summary>
public sealed record FactoryResetRequest(string? Confirm, List<string>? Categories);

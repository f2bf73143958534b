namespace Airlock.Control;

/// <summary>Fires a trigger template on a channel; the overrides replace the template's parameters by name.</summary>
public record TriggerApiRequest(string Template, Dictionary<string, string>? Overrides = null);

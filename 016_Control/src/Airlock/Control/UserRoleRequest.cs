namespace Airlock.Control;

/// <summary>Body of PUT /api/users/{id}/role; RoleEpoch, when sent, is the epoch the client last saw.</summary>
public record UserRoleRequest(string Role, long? RoleEpoch = null);

/*
 * Fixed string codes for panel error messages, one constant per failure kind. The string value is
 * what goes on the wire, so renaming a constant changes nothing for peers but changing its value
 * does.
 */
namespace Airlock.Control.Panel;

/// <summary>Stable error codes carried in <c>error</c> messages.</summary>
public static class PanelErrors
{
    public const string Auth = "ERR_AUTH";
    public const string NotAuthed = "ERR_NOT_AUTHED";
    public const string Unlicensed = "ERR_UNLICENSED";
    public const string Locked = "ERR_LOCKED";
    public const string InvalidState = "ERR_INVALID_STATE";
    public const string License = "ERR_LICENSE";
    public const string NotRunning = "ERR_NOT_RUNNING";
    public const string NoChannel = "ERR_NO_CHANNEL";
    public const string BadAction = "ERR_BAD_ACTION";
    public const string Proto = "ERR_PROTO";
    public const string Busy = "ERR_BUSY";
}

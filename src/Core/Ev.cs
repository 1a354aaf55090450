/*
 * String constants naming three link events: disconnect, reconnect and roam.
 */
namespace Airwave.Core;

public static class Ev
{
    public const string Disconnect = "disconnect";
    public const string Reconnect = "reconnect";
    public const string Roam = "roam";
}

/*
 * Lists four navigation entries with fixed values 0 to 3.
 */
namespace BridaRel
{
    internal enum NavItem
    {
        Receive = 0,
        Assist = 1,
        Recent = 2,
        Server = 3
    }
}

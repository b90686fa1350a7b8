/*
 * Holds the default service base address as a compile-time constant.
 */
namespace BridaRel
{
    internal static class ServiceAddress
    {
        public const string Default = "https://remote-service.example/";
    }
}

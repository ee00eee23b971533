/*
 * Holds the service name and protocol component id, which share one value.
 */
namespace Garlavex.PnS;

internal static class DriverNameConst
{
    internal const string ServiceName = "GarlavexRT_PnS";
    internal const string ProtocolComponentId = "GarlavexRT_PnS";
}

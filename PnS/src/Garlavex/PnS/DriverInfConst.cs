/*
 * Holds the driver's INF file name as a compile-time string constant.
 */
namespace Garlavex.PnS;

internal static class DriverInfConst
{
    internal const string InfFileName = "GarlavexRT_PnS.inf";
}

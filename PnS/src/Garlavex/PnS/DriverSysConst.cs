/*
 * Holds the driver binary's .sys file name as a compile-time constant.
 */
namespace Garlavex.PnS;

internal static class DriverSysConst
{
    internal const string SysFileName = "GarlavexRT_PnS.sys";
}

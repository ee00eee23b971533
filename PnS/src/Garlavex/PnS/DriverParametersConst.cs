/*
 * Holds the registry subkey path of the GarlavexRT_PnS service's Parameters key.
 */
namespace Garlavex.PnS;

internal static class DriverParametersConst
{
    internal const string RegistryPath = @"SYSTEM\CurrentControlSet\Services\GarlavexRT_PnS\Parameters";
}

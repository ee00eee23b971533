/*
 * Pairs the drl2_supported field name with a constant value of true.
 */
namespace Garlavex.PnS;

internal static class Drl2CapabilityConst
{
    internal const string FieldName = "drl2_supported";
    internal const bool Supported = true;
}

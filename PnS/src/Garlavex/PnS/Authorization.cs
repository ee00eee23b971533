/*
 * Forwards activation and license queries to PnSAuthorization; the properties are
 * expression-bodied, so LicenseVerdict queries the driver again on every read rather than caching
 * a value.
 */
using System.Text.Json;

namespace Garlavex.PnS;

public static class Authorization
{
    // 取值进 PnSAuthorization 的 internal 层 (激活码激活 / LicenseStatus).
    internal static (bool, string) Activate(string activationCode)
    {
        return PnSAuthorization.Activate(activationCode);
    }

    internal static PnSLicenseStatus LicenseStatus => PnSAuthorization.LicenseStatus;

    public static string PurchaseUrl => PnSAuthorization.PurchaseUrl;

    public static int LicenseVerdict => PnSAuthorization.QueryLicenseVerdictFromDriver();
}

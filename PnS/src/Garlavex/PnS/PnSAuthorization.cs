using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using Garlavex.PnS.Ledger;
using Garlavex.PnS.Service.Platform.Linux;

namespace Garlavex.PnS;

/// <summary>
/// 许可判定: 本机证书 (注册表替身) 经原生签名校验; 无证书时按原生试用账本计。
/// </summary>
internal static class PnSAuthorization
{
    internal const string PurchaseUrl = "https://www.garlavex.com/pns/purchase";
    // 原生试用账本经同一临时文件改写: 许可判定一次只走一个。
    private static readonly object LedgerGate = new object();

    internal static PnSLicenseStatus LicenseStatus
    {
        get
        {
            lock (LedgerGate)
            {
                try
                {
                    string certificate;
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LicenseRegistryConst.RegistryPath, false))
                    {
                        certificate = key?.GetValue(LicenseRegistryConst.CertificateValueName) as string;
                    }
                    // A stored certificate decides on its own. Once one is present the trial
                    // ledger is never read, so a bad certificate gives Failed even with trial time
                    // left.
                    if (!string.IsNullOrWhiteSpace(certificate))
                    {
                        PnSLicenseCertificate parsed = JsonSerializer.Deserialize<PnSLicenseCertificate>(certificate);
                        // JSON that does not parse throws and ends in the catch as Failed. A null
                        // result or a disallowed product type fails before the native signature
                        // check runs.
                        if (parsed == null || !parsed.IsProductTypeAllowed())
                        {
                            return PnSLicenseStatus.Failed;
                        }
                        // Only a native result of exactly 1 counts as verified.
                        return PnSLicenseNative.VerifyCert(certificate) == 1 ? PnSLicenseStatus.Verified : PnSLicenseStatus.Failed;
                    }

                    TrialLedgerProbe probe = TrialLedgerSeal.Probe();
                    // A tampered ledger gives Failed, not Expired, and its reason is traced.
                    if (probe.Verdict == TrialLedgerVerdict.Tampered)
                    {
                        Trace.TraceError("[Garlavex.PnS.PnSAuthorization] 试用账本被动过: {0}", probe.Reason);
                        return PnSLicenseStatus.Failed;
                    }
                    return PnSLicenseNative.GateTrialRemainingMs() > 0 ? PnSLicenseStatus.Trial : PnSLicenseStatus.Expired;
                }
                catch (Exception ex)
                {
                    // The stack is cut to 500 characters so one trace entry stays bounded.
                    string stack = ex.StackTrace ?? string.Empty;
                    Trace.TraceError("[Garlavex.PnS.PnSAuthorization] 许可判定失败: {0}: {1}\n{2}",
                        ex.GetType().Name, ex.Message, stack.Length > 500 ? stack.Substring(0, 500) : stack);
                    return PnSLicenseStatus.Failed;
                }
            }
        }
    }

    /// <summary>向运行中的服务 ("driver") 询问许可状态; 服务不应答时为 ServiceUnreachable。</summary>
    internal static int QueryLicenseVerdictFromDriver()
    {
        try
        {
            // The int is either a PnSLicenseStatus value from the service or ServiceUnreachable
            // from PnSErrorCode. Only PnSServiceException is mapped, and other exceptions reach
            // the caller.
            return RallaNo.Request<PnSLicenseReply>("127.0.0.1", PnSControlPlane.ApiPort, HttpMethod.Get, "license").Status;
        }
        catch (PnSServiceException)
        {
            return (int)PnSErrorCode.ServiceUnreachable;
        }
    }

    /// <summary>激活须经厂商激活服务器, 本机不可达: 总是失败, 不写证书。</summary>
    internal static (bool, string) Activate(string activationCode)
    {
        // Every path returns false; an empty code only gets its own message.
        if (string.IsNullOrWhiteSpace(activationCode))
        {
            return (false, "激活码不能为空");
        }
        return (false, "激活需连接厂商激活服务器, 本机无法访问; 请联系厂商或访问 " + PurchaseUrl);
    }
}

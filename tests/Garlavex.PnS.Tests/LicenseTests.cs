using Garlavex.PnS.Ledger;
using Garlavex.PnS.Service.Platform.Linux;
using Xunit;

namespace Garlavex.PnS.Tests;

/// <summary>
/// The licence gate as a user meets it: through the SDK and the service, on the fixture's fresh state
/// directory. Each test damages the ledger, then puts it back.
/// </summary>
[Collection("service")]
public sealed class LicenseTests : IDisposable
{
    private readonly ServiceFixture _fixture;
    private readonly RallaNo _driver = RallaNo.Connect();

    public LicenseTests(ServiceFixture fixture)
    {
        _fixture = fixture;
        // Tests share one running service, so each starts with the device stopped.
        _driver.Stop();
    }

    public void Dispose() => _driver.Dispose();

    /// <summary>
    /// Mirrors the registry replacement: each backslash-separated key part is a directory under
    /// registry/HKEY_LOCAL_MACHINE, with values in values.json.
    /// </summary>
    private string LedgerFile => Path.Combine(new[] { _fixture.StateDir, "registry", "HKEY_LOCAL_MACHINE" }
        .Concat(TrialLedgerSeal.LicenseKeyPath.Split('\\')).Append("values.json").ToArray());

    private void AssertRefused(PnSLicenseStatus expected)
    {
        // A refusal must show everywhere: the verdict, NotSupported from Start, the status and
        // purchase address in the error and wait reason, and no attachment.
        Assert.Equal((int)expected, Authorization.LicenseVerdict);
        Assert.Equal(PnSErrorCode.NotSupported, _driver.Start());
        Assert.Contains(expected.ToString(), _driver.LastServiceError);
        Assert.Contains(Authorization.PurchaseUrl, _driver.LastServiceError);
        Assert.Contains(Authorization.PurchaseUrl, RallaNo.ServiceWaitReason);
        Assert.False(_driver.Attached);
    }

    /// <summary>Runs a check with one file changed by hand, then restores the file as it was.</summary>
    private static void WithFileChanged(string path, Action<string> change, Action check)
    {
        // Restored byte for byte in finally even when the check fails, so later tests see an
        // intact ledger.
        byte[] original = File.ReadAllBytes(path);
        try
        {
            change(path);
            check();
        }
        finally
        {
            File.WriteAllBytes(path, original);
        }
    }

    /// <summary>Replaces the used time in the ledger file, as a user editing it by hand would.</summary>
    private static void SetUsedTime(string path, string text)
        => File.WriteAllText(path, System.Text.RegularExpressions.Regex.Replace(
            File.ReadAllText(path), "(\"TrialPersistUsedMs\":\\{[^}]*\"Text\":\")\\d+", "${1}" + text));

    [Fact]
    public void FreshStateIsTrialAndStarts()
    {
        Assert.Equal((int)PnSLicenseStatus.Trial, Authorization.LicenseVerdict);
        Assert.True(File.Exists(LedgerFile));
        Assert.True(File.Exists(TrialLedgerSeal.BootMarkFilePath));
        Assert.Equal(TrialLedgerVerdict.Intact, TrialLedgerSeal.Probe().Verdict);
        Assert.Equal(PnSErrorCode.Success, _driver.Start());
        _driver.Stop();
    }

    [Fact]
    public void DamagedLedgerOrDeletedBootMarkFailsAndRefusesEveryStart()
    {
        Assert.Equal((int)PnSLicenseStatus.Trial, Authorization.LicenseVerdict);
        // "12x" leaves the used time unreadable, which gives Failed.
        WithFileChanged(LedgerFile, path => SetUsedTime(path, "12x"), () => AssertRefused(PnSLicenseStatus.Failed));
        // Deleting the boot mark alone also gives Failed.
        WithFileChanged(TrialLedgerSeal.BootMarkFilePath, File.Delete, () => AssertRefused(PnSLicenseStatus.Failed));
        Assert.Equal(PnSErrorCode.Success, _driver.Start());
        // With the device already started, a damaged ledger still refuses a new Start, because
        // Start checks the licence first.
        WithFileChanged(LedgerFile, path => SetUsedTime(path, "12x"), () =>
            {
                Assert.Equal(PnSErrorCode.NotSupported, _driver.Start());
                Assert.Contains(nameof(PnSLicenseStatus.Failed), _driver.LastServiceError);
            });
    }

    [Fact]
    public void UsedTimeChangedByHandIsExpired()
    {
        Assert.Equal((int)PnSLicenseStatus.Trial, Authorization.LicenseVerdict);
        // A valid but changed number passes the probe as Intact yet gives Expired.
        WithFileChanged(LedgerFile, path => SetUsedTime(path, "1"), () =>
            {
                Assert.Equal(TrialLedgerVerdict.Intact, TrialLedgerSeal.Probe().Verdict);
                AssertRefused(PnSLicenseStatus.Expired);
            });
        Assert.Equal((int)PnSLicenseStatus.Trial, Authorization.LicenseVerdict);
    }

    [Fact]
    public void StoredCertificateFails()
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LicenseRegistryConst.RegistryPath))
        {
            // Any stored certificate replaces the trial path; this one fails verification although
            // trial time remains.
            key.SetValue(LicenseRegistryConst.CertificateValueName,
                "{\"CertificateId\":\"C-1\",\"ProductType\":\"pns\",\"LicenseType\":\"Personal\",\"Signature\":\"AAAA\"}",
                RegistryValueKind.String);
        }
        try
        {
            AssertRefused(PnSLicenseStatus.Failed);
        }
        finally
        {
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(LicenseRegistryConst.RegistryPath, true);
            // Deleting with throwOnMissing false; once the value is gone the verdict returns to
            // Trial.
            key.DeleteValue(LicenseRegistryConst.CertificateValueName, false);
        }
        Assert.Equal((int)PnSLicenseStatus.Trial, Authorization.LicenseVerdict);
    }
}

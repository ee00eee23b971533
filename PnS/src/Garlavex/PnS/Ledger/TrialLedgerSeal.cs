using System;
using System.Text;
using Garlavex.PnS.Service.Platform.Linux;

namespace Garlavex.PnS.Ledger;

//
// 试用账本值的在场性判定.
//
// 权威段: 三值完整性证明 + 两个擦除防线 + 卸载放行.
//

internal static class TrialLedgerSeal
{
    internal const string LicenseKeyPath = @"SOFTWARE\Garlavex\Profinet\License";
    internal const string BootKeyPath = @"SOFTWARE\Garlavex\Profinet\LicenseBoot";
    internal const string UsedValueName = "TrialPersistUsedMs";
    internal const string MarkValueName = "TrialPersistMarkMonoMs";
    internal const string SealValueName = "TrialPersistSeal";
    internal const string BootMarkValueName = "TrialBootMark";
    internal const string UninstallMarkValueName = "TrialUninstallMark";
    internal const string AnchorKeyPath = @"SYSTEM\CurrentControlSet\Services\GarlavexRT_PnS\Parameters";

    /// <summary>
    /// Recomputed on every get. Each character of UsedValueName is XORed with 0x5A, cut to a byte
    /// and written as two lowercase hex digits, so the 18-character UsedValueName yields a
    /// 36-character name.
    /// </summary>
    internal static string AnchorValueName
    {
        //
        // 值名 = UsedValueName 逐字符异或 0x5A 后的十六进制串.
        //
        get
        {
            string plain = UsedValueName;
            var sb = new System.Text.StringBuilder(plain.Length * 2);
            foreach (char ch in plain)
                sb.Append(((byte)(ch ^ 0x5A)).ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Interlocked.Exchange returns the old value, so only the first thread to see a relative path
    /// prints the warning; it prints once per process.
    /// </summary>
    private static int s_relativeStateDirWarned = 0;   // 相对路径坏配只提示一次

    //
    // 首跑标记存储路径 (状态根下的文件):
    //   顺序: ① env "GARLAVEX_PNS_STATE_DIR" (绝对路径) ② 静态默认 "/var/lib/garlavex/pns".
    //
    private const string TrialBootMarkFileName = "trial.bootmark";
    private const string LinuxDefaultStateDir = "/var/lib/garlavex/pns";

    /// <summary>
    /// Resolved on every access, so a change to GARLAVEX_PNS_STATE_DIR between calls moves the file
    /// that is read.
    /// </summary>
    internal static string BootMarkFilePath
    {
        get
        {
            return System.IO.Path.Combine(ResolveLinuxStateDirectory(), TrialBootMarkFileName);
        }
    }

    //
    // 状态目录: env → 静态默认. 相对路径退回默认, 只向 stderr 提示一次.
    //
    private static string ResolveLinuxStateDirectory()
    {
        // Unset, empty and whitespace-only values all fall through to the default.
        string fromEnv = (Environment.GetEnvironmentVariable("GARLAVEX_PNS_STATE_DIR") ?? "").Trim();
        if (fromEnv.Length == 0)
            return LinuxDefaultStateDir;
        if (System.IO.Path.IsPathRooted(fromEnv))
            return fromEnv;
        if (System.Threading.Interlocked.Exchange(ref s_relativeStateDirWarned, 1) == 0)
            Console.Error.WriteLine(
                "PnS 试用账本: GARLAVEX_PNS_STATE_DIR=\"" + fromEnv + "\" 不是绝对路径, 已退回默认 " +
                LinuxDefaultStateDir + " (相对路径会随工作目录漂移, 与注册表替身读到两份账本)");
        return LinuxDefaultStateDir;
    }

    //
    // 状态根可达性探针: 先探状态根, 再探其下 registry/.
    // 返回 null = 可达 (或不存在); 非空 = 读不到的单行原因.
    //
    private static string ProbeLinuxStateRoot()
    {
        string stateDir = ResolveLinuxStateDirectory();
        string fromRoot = ProbeLinuxDirectoryReadable(stateDir);
        if (fromRoot != null)
            return fromRoot;
        // When the root itself does not exist, this probe also hits a not-found exception and
        // returns null, so a wholly absent state tree counts as reachable.
        return ProbeLinuxDirectoryReadable(System.IO.Path.Combine(stateDir, "registry"));
    }

    //
    // 目录可枚举性: 普通目录 (空或非空) 或不存在 = null; 不是目录 / 权限不足 / IO 错误 = 单行原因串.
    //
    private static string ProbeLinuxDirectoryReadable(string path)
    {
        try
        {
            // GetAttributes throws FileNotFoundException or DirectoryNotFoundException for a
            // missing path, and the catch blocks below map both to null.
            if ((System.IO.File.GetAttributes(path) & System.IO.FileAttributes.Directory) == 0)
            {
                System.Diagnostics.Trace.TraceError(
                    "[Garlavex.PnS.Ledger.TrialLedgerSeal] 状态根路径不是目录 (path={0})", path);
                return "试用账本状态根路径不是目录: " + path;
            }
            // Enumeration is lazy, so pulling one entry is enough to surface a permission or IO
            // error without walking the whole directory; an empty directory simply ends the loop.
            foreach (string entry in System.IO.Directory.EnumerateFileSystemEntries(path))
                break;
            return null;
        }
        catch (System.IO.FileNotFoundException) { return null; }
        catch (System.IO.DirectoryNotFoundException) { return null; }
        catch (UnauthorizedAccessException ex)
        {
            System.Diagnostics.Trace.TraceError(
                "[Garlavex.PnS.Ledger.TrialLedgerSeal] 试用账本状态根读不到 (权限不足, path={0}): {1}: {2}\n{3}",
                path, ex.GetType().Name, ex.Message, ex.StackTrace);
            return "试用账本状态根读不到 (权限不足): " + path;
        }
        catch (System.IO.IOException ex)
        {
            System.Diagnostics.Trace.TraceError(
                "[Garlavex.PnS.Ledger.TrialLedgerSeal] 试用账本状态根读不到 (IO 错误, path={0}): {1}: {2}\n{3}",
                path, ex.GetType().Name, ex.Message, ex.StackTrace);
            return "试用账本状态根读不到 (IO 错误): " + path;
        }
    }

    //
    // 是否存在独立于账本族的注册表型引导介质 (Linux 替身: 无).
    //
    internal static bool HasRegistryBootMedium => false;

    //
    // 是否存在独立于账本族的持久驱动锚介质 (Linux 替身: 无).
    //
    internal static bool HasPersistentAnchorMedium => false;

    /// <summary>
    /// Case-insensitive match against the three ledger names, the boot mark name and the computed
    /// anchor name; null or empty gives false. Both Allow methods depend on it.
    /// </summary>
    internal static bool IsLedgerValueName(string valueName)
    {
        if (string.IsNullOrEmpty(valueName)) return false;
        foreach (string value in LedgerValueNames)
            if (string.Equals(value, valueName, StringComparison.OrdinalIgnoreCase))
                return true;
        return string.Equals(BootMarkValueName, valueName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(AnchorValueName, valueName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Missing means the key or value is absent; Damaged means present but malformed, of the wrong
    /// kind, or unreadable because of an exception.
    /// </summary>
    internal enum Presence { Missing = 0, Ok = 1, Damaged = -1 }

    internal static TrialLedgerProbe Probe()
    {
        Presence usedMs = ReadDecimal(UsedValueName);
        Presence markMono = ReadDecimal(MarkValueName);
        Presence seal = ReadHex64(LicenseKeyPath, SealValueName, "seal");
        Presence bootReg = HasRegistryBootMedium
            ? ReadHex64(BootKeyPath, BootMarkValueName, "boot") : Presence.Missing;
        Presence bootFile = ReadBootMarkFile();
        Presence anchor = HasPersistentAnchorMedium ? ReadAnchor() : Presence.Missing;
        // Must run after ReadHex64 and ReadBootMarkFile, which store the raw strings compared
        // here. With no registry boot medium, the registry string is never read, and Decide
        // ignores this flag.
        bool bootValuesEqual = string.Equals(
            LastBootRegValue, LastBootFileValue, StringComparison.OrdinalIgnoreCase);

        // 账本值与首跑标记全部缺失时探状态根是否可达 (读不到 ⇒ Tampered + 单行原因): 见 ProbeLinuxStateRoot.
        if (usedMs == Presence.Missing && markMono == Presence.Missing
            && seal == Presence.Missing && bootFile == Presence.Missing)
        {
            // Without this, an unreadable root would make every value look missing and Decide
            // would answer Fresh; instead the unreadable path is reported as Tampered.
            string rootProblem = ProbeLinuxStateRoot();
            if (rootProblem != null)
                return new TrialLedgerProbe(TrialLedgerVerdict.Tampered, rootProblem);
        }

        return Decide(usedMs, markMono, seal, bootReg, bootFile, bootValuesEqual,
            anchor, HasUninstallMark(), UsedIsZero(), HasRegistryBootMedium, HasPersistentAnchorMedium);
    }

    /// <summary>
    /// Depends only on its arguments, so it can be driven directly. The medium flags default to
    /// true, whereas Probe passes false for both here. Rules run in order and the first match wins.
    /// Example: used, mark and seal Ok, bootFile Missing, no registry medium, no uninstall mark
    /// gives anyLedger true and anyBoot false, so the result is Tampered.
    /// </summary>
    internal static TrialLedgerProbe Decide(
        Presence used, Presence mark, Presence seal,
        Presence bootReg, Presence bootFile, bool bootValuesEqual,
        Presence anchor, bool hasUninstallMark, bool usedIsZero,
        bool hasRegistryBootMedium = true, bool hasPersistentAnchorMedium = true)
    {
        // Damage on a disabled medium is ignored, so a bootReg or anchor value cannot yield
        // Tampered while that medium is off. Damage on any enabled value beats every later rule.
        if (used == Presence.Damaged || mark == Presence.Damaged || seal == Presence.Damaged
            || bootFile == Presence.Damaged
            || (hasRegistryBootMedium && bootReg == Presence.Damaged)
            || (hasPersistentAnchorMedium && anchor == Presence.Damaged))
        {
            return new TrialLedgerProbe(TrialLedgerVerdict.Tampered,
                "值形态损坏 used=" + used + " mark=" + mark + " seal=" + seal
                + " bootReg=" + bootReg + " bootFile=" + bootFile + " anchor=" + anchor);
        }

        bool anyLedger = used != Presence.Missing || mark != Presence.Missing || seal != Presence.Missing;
        // 首跑标记在场集合: 无注册表型引导介质时只计文件型 bootFile.
        bool anyBoot = (hasRegistryBootMedium && bootReg != Presence.Missing) || bootFile != Presence.Missing;
        bool anyAnchor = anchor != Presence.Missing;

        if (anyLedger)
        {
            // The three ledger values are all-or-nothing; for example, used and mark Ok with seal
            // Missing is Tampered.
            if (used == Presence.Missing || mark == Presence.Missing || seal == Presence.Missing)
                return new TrialLedgerProbe(TrialLedgerVerdict.Tampered, "账本三值不齐 (删任一即篡改)");
        }

        if (hasRegistryBootMedium && anyBoot)
        {
            if (bootReg == Presence.Missing || bootFile == Presence.Missing)
                return new TrialLedgerProbe(TrialLedgerVerdict.Tampered, "首跑标记只剩一处 (双介质互证失败)");
            // Reached only with both marks present. It compares the raw strings captured during
            // the reads, ignoring case.
            if (bootReg != Presence.Missing && bootFile != Presence.Missing && !bootValuesEqual)
                return new TrialLedgerProbe(TrialLedgerVerdict.Tampered, "首跑标记双介质不一致");
        }

        // Ledger and boot mark must appear or vanish together. The only accepted mismatch is no
        // ledger, a boot mark present, and an uninstall mark; ledger present without a boot mark
        // is always Tampered.
        if (anyLedger != anyBoot)
        {
            if (!anyLedger && anyBoot && hasUninstallMark) return new TrialLedgerProbe(TrialLedgerVerdict.Uninstalled, "正式卸载后的合法残留");
            return new TrialLedgerProbe(TrialLedgerVerdict.Tampered, anyLedger ? "首跑标记被删" : "账本被删");
        }

        if (hasPersistentAnchorMedium)
        {
            // An anchor with neither ledger nor boot mark means both were erased after counting
            // had begun, so the trial is not restarted.
            if (anyAnchor && !anyLedger && !anyBoot)
                return new TrialLedgerProbe(TrialLedgerVerdict.Tampered, "三介质全擦但驱动锚记着已起算 (≡耗尽, 不给重开)");
            // A missing anchor is tolerated only while used is all zeros; for example, used "000"
            // passes and "15" gives Tampered.
            if (!anyAnchor && anyLedger && anyBoot && !usedIsZero)
                return new TrialLedgerProbe(TrialLedgerVerdict.Tampered, "驱动已起算锚缺失且已有耗用 (锚缺失⇒保守判)");
        }

        // Ledger and boot presence agree by now, so both absent is Fresh and both present is
        // Intact.
        if (!anyLedger && !anyBoot)
            return new TrialLedgerProbe(TrialLedgerVerdict.Fresh, "从未起算");
        return new TrialLedgerProbe(TrialLedgerVerdict.Intact, "账本族完整未被动过");
    }

    /// <summary>
    /// Refuses only ledger-family names under a Tampered verdict; every other name or verdict is
    /// allowed with an empty reason.
    /// </summary>
    internal static bool AllowUninstallClear(string valueName, TrialLedgerVerdict verdict, out string reason)
    {
        if (verdict == TrialLedgerVerdict.Tampered && IsLedgerValueName(valueName))
        {
            reason = "账本族已被动过, 原样留着继续判篡改";
            return false;
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// Stricter than AllowUninstallClear: ledger-family names are refused under any verdict, and
    /// every name is refused under Tampered.
    /// </summary>
    internal static bool AllowManagedDelete(string valueName, TrialLedgerVerdict verdict, out string reason)
    {
        if (IsLedgerValueName(valueName))
        {
            reason = "试用账本族由原生独占, 托管不删";
            return false;
        }
        if (verdict == TrialLedgerVerdict.Tampered)
        {
            reason = "账本族已被动过, 不借清值洗白";
            return false;
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// Writes "tampered|time" for a Tampered verdict and "uninstalled|time" for any other, in UTC.
    /// CreateSubKey makes BootKeyPath if absent. HasUninstallMark later accepts any non-empty
    /// value, so either state counts as an uninstall mark. Failures are traced and not rethrown.
    /// </summary>
    internal static void WriteUninstallMark(TrialLedgerProbe probe)
    {
        try
        {
            using (RegistryKey key = OpenBaseKey().CreateSubKey(BootKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (key == null) return;
                string state = probe.Verdict == TrialLedgerVerdict.Tampered ? "tampered" : "uninstalled";
                key.SetValue(UninstallMarkValueName,
                    state + "|" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    RegistryValueKind.String);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError("[Garlavex.PnS.Ledger.TrialLedgerSeal] 卸载审计标记写入失败: {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message, ex.StackTrace);
        }
    }

    /// <summary>
    /// Every read and write here goes through the 64-bit view of LocalMachine.
    /// </summary>
    private static RegistryKey OpenBaseKey()
        => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    private static readonly string[] LedgerValueNames = { UsedValueName, MarkValueName, SealValueName };
    /// <summary>
    /// Set only by ReadHex64 with slot "boot" and by ReadBootMarkFile. A read that returns before
    /// the assignment leaves the previous string in place.
    /// </summary>
    private static string LastBootRegValue = "";
    private static string LastBootFileValue = "";

    /// <summary>
    /// Only a non-empty string of ASCII digits is Ok. A non-string value kind, an empty string, any
    /// other character, or any exception gives Damaged.
    /// </summary>
    private static Presence ReadDecimal(string valueName)
    {
        try
        {
            using (RegistryKey key = OpenBaseKey().OpenSubKey(LicenseKeyPath, false))
            {
                if (key == null) return Presence.Missing;
                object raw = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (raw == null) return Presence.Missing;
                string text = raw as string;
                if (text == null || text.Length == 0) return Presence.Damaged;
                foreach (char c in text)
                    if (c < '0' || c > '9') return Presence.Damaged;
                return Presence.Ok;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError("[Garlavex.PnS.Ledger.TrialLedgerSeal] 账本值读取失败: {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message, ex.StackTrace);
            return Presence.Damaged;
        }
    }

    /// <summary>
    /// Returns Missing for an absent key or value and Damaged for a non-string. The 64-hex check
    /// runs after the key is disposed.
    /// </summary>
    private static Presence ReadHex64(string keyPath, string valueName, string slot)
    {
        string text;
        try
        {
            using (RegistryKey key = OpenBaseKey().OpenSubKey(keyPath, false))
            {
                if (key == null) return Presence.Missing;
                object raw = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (raw == null) return Presence.Missing;
                string under = raw as string;
                if (under == null) return Presence.Damaged;
                text = under;
                // Stored before the format check, so a malformed registry mark is still what Probe
                // compares.
                if (slot == "boot") LastBootRegValue = text;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError("[Garlavex.PnS.Ledger.TrialLedgerSeal] 标记值读取失败: {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message, ex.StackTrace);
            return Presence.Damaged;
        }
        return IsHex64(text) ? Presence.Ok : Presence.Damaged;
    }

    private static Presence ReadBootMarkFile()
    {
        string text;
        try
        {
            string path = BootMarkFilePath;
            Presence existence = CheckRegularFile(path);
            if (existence != Presence.Ok) return existence;
            // Trailing CR, LF and spaces are stripped so a file ending in a newline still passes
            // the 64-character check; leading whitespace is kept.
            text = System.IO.File.ReadAllText(path, Encoding.ASCII).TrimEnd('\r', '\n', ' ');
            LastBootFileValue = text;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError("[Garlavex.PnS.Ledger.TrialLedgerSeal] 首跑标记文件读取失败: {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message, ex.StackTrace);
            return Presence.Damaged;
        }
        return IsHex64(text) ? Presence.Ok : Presence.Damaged;
    }

    //
    // File.Exists 对全部异常都返回 false ⇒ 权限 / IO 错会被当成 "首跑标记被删".
    // 这里改查 File.GetAttributes 显式区分.
    //
    private static Presence CheckRegularFile(string path)
    {
        try
        {
            var attrs = System.IO.File.GetAttributes(path);
            // A directory at the mark path counts as Damaged, not Missing.
            return (attrs & System.IO.FileAttributes.Directory) != 0 ? Presence.Damaged : Presence.Ok;
        }
        catch (System.IO.FileNotFoundException)
        {
            return Presence.Missing;
        }
        catch (System.IO.DirectoryNotFoundException)
        {
            return Presence.Missing;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException
                                     || ex is System.IO.IOException
                                     || ex is NotSupportedException
                                     || ex is ArgumentException)
        {
            System.Diagnostics.Trace.TraceError(
                "[Garlavex.PnS.Ledger.TrialLedgerSeal] 首跑标记文件在场性判定失败 (path={0}): {1}: {2}\n{3}",
                path, ex.GetType().Name, ex.Message, ex.StackTrace);
            return Presence.Damaged;
        }
    }

    /// <summary>
    /// Follows the same digit rules as ReadDecimal, but reads from AnchorKeyPath under the computed
    /// name and rejects the exact string "0" as Damaged.
    /// </summary>
    private static Presence ReadAnchor()
    {
        try
        {
            using (RegistryKey key = OpenBaseKey().OpenSubKey(AnchorKeyPath, false))
            {
                if (key == null) return Presence.Missing;
                object raw = key.GetValue(AnchorValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (raw == null) return Presence.Missing;
                string text = raw as string;
                if (text == null || text.Length == 0) return Presence.Damaged;
                foreach (char c in text)
                    if (c < '0' || c > '9') return Presence.Damaged;
                return text == "0" ? Presence.Damaged : Presence.Ok;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError("[Garlavex.PnS.Ledger.TrialLedgerSeal] 驱动已起算锚读取失败: {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message, ex.StackTrace);
            return Presence.Damaged;
        }
    }

    /// <summary>
    /// True only for a non-empty run of zeros such as "0" or "000". A missing key or value, a
    /// non-string value or a read error gives false.
    /// </summary>
    private static bool UsedIsZero()
    {
        try
        {
            using (RegistryKey key = OpenBaseKey().OpenSubKey(LicenseKeyPath, false))
            {
                string text = key?.GetValue(UsedValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                return text != null && text.Length > 0 && text.TrimStart('0').Length == 0;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError("[Garlavex.PnS.Ledger.TrialLedgerSeal] 用量零值读取失败: {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message, ex.StackTrace);
            return false;
        }
    }

    /// <summary>
    /// Any non-empty string value counts, whatever its state prefix; an exception gives false.
    /// </summary>
    private static bool HasUninstallMark()
    {
        try
        {
            using (RegistryKey key = OpenBaseKey().OpenSubKey(BootKeyPath, false))
            {
                string text = key?.GetValue(UninstallMarkValueName) as string;
                return text != null && text.Length > 0;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError("[Garlavex.PnS.Ledger.TrialLedgerSeal] 卸载审计标记读取失败: {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message, ex.StackTrace);
            return false;
        }
    }

    /// <summary>
    /// Requires exactly 64 characters, with upper or lower case hex accepted. Callers pass a
    /// non-null string.
    /// </summary>
    private static bool IsHex64(string text)
    {
        if (text.Length != 64) return false;
        foreach (char ch in text)
        {
            bool hex = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
            if (!hex) return false;
        }
        return true;
    }
}

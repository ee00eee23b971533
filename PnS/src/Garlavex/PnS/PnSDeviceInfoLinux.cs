/*
 * Reads machine-identifying facts from Linux procfs, sysfs and machine-id files, and returns an
 * empty string or false instead of throwing when a source is missing or malformed. The public
 * readers go through ReadTextFile or ReadTextFileLines, which log any exception through Trace and
 * return an empty result. The network-card helpers gather sysfs facts and leave the physical-port
 * decision to PnSNicPolicy.IsLinuxPhysicalPort. USB detection checks the device link target first
 * and falls back to the uevent text. The CPU serial check and the machine-id check share the same
 * hex-character test.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Garlavex.PnS.Service.Core;

namespace Garlavex.PnS;

/// <summary>
/// Linux 机器元素读取 (读取失败返回空串, 不抛)
///
/// cpu id         <- /proc/cpuinfo 的 "Serial" 行, 或 "model name" + 逻辑核数
/// volume 等价    <- machine-id 前 16 位 (大写)
/// product uuid   <- /sys/class/dmi/id/product_uuid
/// product serial <- /sys/class/dmi/id/product_serial
/// board serial   <- /sys/class/dmi/id/board_serial
/// </summary>
internal static class PnSDeviceInfoLinux
{
    /// <summary>
    /// DMI attribute files under this directory are read whole, so a missing or unreadable
    /// attribute yields an empty string through ReadTextFile.
    /// </summary>
    const string DmiIdDir = "/sys/class/dmi/id";
    const string CpuInfoPath = "/proc/cpuinfo";
    const string MachineIdPath = "/etc/machine-id";
    const string DbusMachineIdPath = "/var/lib/dbus/machine-id";
    const string SysClassNet = "/sys/class/net";
    const string SysDevicesVirtualNet = "/sys/devices/virtual/net";

    const int ArpTypeEther = 1;
    /// <summary>
    /// This is also the minimum accepted machine-id length: IsHexMachineId rejects shorter text, so
    /// the Substring in GetVolumeSerialEquivalent cannot run past the end.
    /// </summary>
    const int VolumeSerialHexLength = 16;

    // 虚拟网卡名前缀, 取自 PnSNicPolicy
    static readonly string[] VirtualNicNamePrefixes = PnSNicPolicy.LinuxVirtualNamePrefixes;

    /// <summary>
    /// DMI product_uuid
    /// 读不到返回空串
    /// </summary>
    internal static string ReadProductUuid()
    {
        var source = nameof(ReadProductUuid);
        // ReadTextFile strips whitespace and NUL characters at both ends, so a file that holds
        // only a newline also comes back empty.
        return ReadTextFile(Path.Combine(DmiIdDir, "product_uuid"), source);
    }

    /// <summary>
    /// DMI product_serial
    /// 读不到返回空串
    /// </summary>
    internal static string ReadProductSerial()
    {
        var source = nameof(ReadProductSerial);
        return ReadTextFile(Path.Combine(DmiIdDir, "product_serial"), source);
    }

    /// <summary>
    /// DMI board_serial
    /// 读不到返回空串
    /// </summary>
    internal static string ReadBoardSerial()
    {
        var source = nameof(ReadBoardSerial);
        return ReadTextFile(Path.Combine(DmiIdDir, "board_serial"), source);
    }

    /// <summary>
    /// CPU 标识
    ///
    /// 优先取 /proc/cpuinfo 的 "Serial" 行 (可用时), 否则退化为
    /// "model name" + "|" + 逻辑核数 (核数为 0 时只取型号); 两者都无返回空串
    /// </summary>
    internal static string GetCpuId()
    {
        var source = nameof(GetCpuId);

        var text = ReadTextFile(CpuInfoPath, source);
        // An unreadable cpuinfo file has already been logged inside ReadTextFile, so this early
        // return adds no second log entry.
        if (text.Length is 0)
        {
            return "";
        }

        var cpuSerial = "";
        var modelName = "";
        var processors = 0;

        var lines = text.Split('\n');
        int index;
        for (index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            var colon = line.IndexOf(':');
            // Lines with no colon, or with a colon in the first position (an empty key), are
            // skipped, which covers the blank lines between processor blocks.
            if (colon <= 0)
            {
                continue;
            }

            var key = line.Substring(0, colon).Trim();
            // Only the first colon separates key from value, so a value that contains colons stays
            // whole; Trim also removes any trailing '\r' left by the split on '\n'.
            var value = line.Substring(colon + 1).Trim();

            // "Serial" 行是 CPU 序列号, 取首个
            if (key.Equals("Serial", StringComparison.OrdinalIgnoreCase))
            {
                if (cpuSerial.Length is 0)
                {
                    cpuSerial = value;
                }
                continue;
            }

            if (key.Equals("model name", StringComparison.OrdinalIgnoreCase))
            {
                // 型号名取首个出现的
                if (modelName.Length is 0)
                {
                    modelName = value;
                }
                continue;
            }

            // /proc/cpuinfo 以 processor 行计数逻辑核
            if (key.Equals("processor", StringComparison.OrdinalIgnoreCase))
            {
                // Each processor block starts with one "processor" line, so eight blocks with
                // model name "X" and no usable Serial yield "X|8".
                processors++;
            }
        }

        // 过滤不可用的 Serial (过短 / 非十六进制 / 全 0)
        if (cpuSerial.Length > 0 && IsUsableArmSerial(cpuSerial))
        {
            return cpuSerial;
        }

        // 退化为 model name + 逻辑核数
        if (modelName.Length > 0)
        {
            // Invariant culture keeps the core count in plain ASCII digits whatever the current
            // culture is.
            return processors > 0 ? modelName + "|" + processors.ToString(CultureInfo.InvariantCulture) : modelName;
        }

        LogError(source + ": /proc/cpuinfo 既无可用 Serial 也无 model name, 返回空串");
        return "";
    }

    /// <summary>
    /// 磁盘卷序列号的等价值
    ///
    /// 读 /etc/machine-id, 不是十六进制机器标识时改读 /var/lib/dbus/machine-id;
    /// 取前 16 位并大写; 都不可用返回空串
    /// </summary>
    internal static string GetVolumeSerialEquivalent()
    {
        var source = nameof(GetVolumeSerialEquivalent);

        var text = ReadTextFile(MachineIdPath, source);
        // A missing file reads as "", which fails the hex check but skips the log below because
        // its length is zero, so only malformed content gets logged here.
        if (!IsHexMachineId(text))
        {
            if (text.Length > 0)
            {
                LogError(source + ": " + MachineIdPath + " 内容不是十六进制机器标识, 改读 " + DbusMachineIdPath);
            }
            text = ReadTextFile(DbusMachineIdPath, source);
        }

        if (!IsHexMachineId(text))
        {
            if (text.Length > 0)
            {
                LogError(source + ": " + DbusMachineIdPath + " 内容也不是十六进制机器标识, 返回空串");
            }
            return "";
        }

        // The text is already known to hold at least 16 hex characters, so
        // "0123456789abcdef0123456789abcdef" becomes "0123456789ABCDEF".
        return text.Substring(0, VolumeSerialHexLength).ToUpperInvariant();
    }

    /// <summary>
    /// ifName 是否为物理网卡
    /// 从 /sys 收集事实后交由 PnSNicPolicy.IsLinuxPhysicalPort 判定:
    /// 是否在 /sys/devices/virtual/net 下, 是否有 device 链接,
    /// type (ARPHRD, 读不到传 -1), 是否有 wireless / phy80211
    /// </summary>
    internal static bool MatchesPhysicalNic(string ifName)
    {
        if (string.IsNullOrEmpty(ifName))
        {
            return false;
        }

        var sysClassNetInterface = Path.Combine(SysClassNet, ifName);

        // An interface absent from /sys/class/net is reported as not physical without consulting
        // the policy.
        if (!Directory.Exists(sysClassNetInterface))
        {
            return false;
        }

        var isVirtualInterface = Directory.Exists(Path.Combine(SysDevicesVirtualNet, ifName));

        var hasDeviceLink = Directory.Exists(Path.Combine(sysClassNetInterface, "device"));

        // -1 tells the policy that the type file was missing or did not hold an integer;
        // TryReadArpType has already logged the reason.
        int arpType = TryReadArpType(Path.Combine(sysClassNetInterface, "type"), ifName, out var parsedArpType) ? parsedArpType : -1;

        var hasWirelessInfo = Directory.Exists(Path.Combine(sysClassNetInterface, "wireless"))
            || Directory.Exists(Path.Combine(sysClassNetInterface, "phy80211"));

        return PnSNicPolicy.IsLinuxPhysicalPort(ifName, isVirtualInterface, hasDeviceLink, arpType, hasWirelessInfo);
    }

    /// <summary>
    /// ifName 是否经 USB 总线挂载的网卡
    /// device 链接目标含 /usb, 或 uevent 有 DEVTYPE=usb_interface / MODALIAS=usb: 行
    /// 链接目标解析失败时退化为 uevent 文本判定
    /// </summary>
    internal static bool IsUsbNic(string ifName)
    {
        if (string.IsNullOrEmpty(ifName))
        {
            return false;
        }

        var deviceDir = Path.Combine(SysClassNet, ifName, "device");

        if (!Directory.Exists(deviceDir))
        {
            return false;
        }

        try
        {
            // A path that is not a link gives a null LinkTarget, which becomes "" and drops
            // through to the uevent check; the match is a case-insensitive substring test, so a
            // segment such as "/usb1" counts.
            var linkTarget = new DirectoryInfo(deviceDir).LinkTarget ?? "";

            // 例 /sys/devices/pci0000:00/0000:00:14.0/usb1/1-9/1-9:1.0
            // 路径含 /usb 段即挂在 USB 总线上
            if (linkTarget.IndexOf("/usb", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            LogError("IsUsbNic: 解析 " + deviceDir + " 链接目标失败, 改用 uevent 判定", ex);
        }

        // 退化: 读 /sys/class/net/<if>/device/uevent 的 DEVTYPE / MODALIAS 行
        var lines = ReadTextFileLines(Path.Combine(deviceDir, "uevent"), nameof(IsUsbNic));
        int l;

        for (l = 0; l < lines.Length; l++)
        {
            var line = lines[l];
            var eq = line.IndexOf('=');
            if (eq <= 0)
            {
                continue;
            }

            var key = line.Substring(0, eq).Trim();
            var value = line.Substring(eq + 1).Trim();

            // Either key is enough on its own: a DEVTYPE of usb_interface, or any MODALIAS value
            // starting with "usb:", returns true at once.
            if (key.Equals("DEVTYPE", StringComparison.OrdinalIgnoreCase)
                && value.Equals("usb_interface", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (key.Equals("MODALIAS", StringComparison.OrdinalIgnoreCase) && value.StartsWith("usb:", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    static string ReadTextFile(string path, string source)
    {
        try
        {
            // Whitespace is trimmed first and NUL characters at either end after that, so sysfs
            // and procfs values ending in a newline come back bare.
            return File.ReadAllText(path).Trim().Trim('\0');
        }
        catch (Exception ex)
        {
            LogError(source + ": 读 " + path + " 失败, 返回空串", ex);
            return "";
        }
    }

    /// <summary>
    /// 按行读文本文件
    /// 不存在 / 读不到返回空数组 (由调用方按无该事实继续)
    /// </summary>
    static string[] ReadTextFileLines(string path, string source)
    {
        try
        {
            // The existence check lets a missing file return empty without a log entry, whereas
            // ReadTextFile logs a missing file as a failure.
            return File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();
        }
        catch (Exception ex)
        {
            LogError(source + ": 读 " + path + " 失败, 按无该事实继续", ex);
            return Array.Empty<string>();
        }
    }

    static bool TryReadArpType(string path, string ifName, out int arpType)
    {
        // TryParse also writes 0 on failure, so the out value means something only when true is
        // returned.
        arpType = 0;

        try
        {
            var text = File.ReadAllText(path).Trim();
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out arpType))
            {
                return true;
            }

            LogError("MatchesPhysicalNic: " + ifName + ": " + path + " 内容无法解析 (\"" + text + "\")");
        }
        catch (Exception ex)
        {
            LogError("MatchesPhysicalNic: " + ifName + ": 读 " + path + " 失败", ex);
        }

        return false;
    }

    /// <summary>
    /// "Serial" 行的可用性判定
    /// 拒绝: 长度不足 4 / 含非十六进制字符 / 全 '0'
    /// </summary>
    static bool IsUsableArmSerial(string value)
    {
        // For example, "00ab" passes, "0000" fails because it has no non-zero digit, and "12g4"
        // fails on 'g'.
        if (value.Length < 4)
        {
            return false;
        }

        var hasNonZeroDigit = false;

        foreach (var ch in value)
        {
            if (!IsHexChar(ch))
            {
                return false;
            }

            if (ch is not '0')
            {
                hasNonZeroDigit = true;
            }
        }

        return hasNonZeroDigit;
    }

    static bool IsHexMachineId(string value)
    {
        // Only a minimum length is enforced, so a standard 32-character id passes, but every
        // character must be hex, not just the first 16.
        if (value.Length < VolumeSerialHexLength)
        {
            return false;
        }
        foreach (var ch in value)
        {
            if (!IsHexChar(ch))
            {
                return false;
            }
        }
        return true;
    }

    static bool IsHexChar(char c)
    {
        return c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
    }

    static void LogError(string message)
    {
        // 读取失败只返回空串, 不抛; 经日志可见
        Trace.TraceError("[Garlavex.PnS." + nameof(PnSDeviceInfoLinux) + "] " + message);
    }

    static void LogError(string message, Exception ex)
    {
        var stackTrace = ex.StackTrace ?? string.Empty;
        // The stack trace is cut to its first 500 characters to keep each log entry bounded.
        if (stackTrace.Length > 500)
        {
            stackTrace = stackTrace.Substring(0, 500);
        }
        Trace.TraceError("[Garlavex.PnS." + nameof(PnSDeviceInfoLinux) + "] " + message + ": {0}: {1}\n{2}", ex.GetType().Name, ex.Message, stackTrace);
    }
}

/*
 * Classifies network adapters and hardware strings for machine-id fingerprinting using only string
 * and integer logic, so the rules run on any platform. UsablePortSkipReason and
 * IsLinuxPhysicalPort decide which Windows and Linux adapters count as physical ports.
 * IsAcceptableMachineIdMac filters MAC text by form, address bits and vendor prefix.
 * CleanHardware, IsJunkHardware and NormalizeGuid tidy raw identifiers, and ExpandMachineIdPlans
 * turns a base slot array plus candidate MACs and disk serials into FpPlan variants tagged with
 * FpFlag bits.
 */
using System;
using System.Collections.Generic;
using System.Text;

#pragma warning disable CA1416

namespace Garlavex.PnS.Service.Core;

//
// 测试可见面: 跨平台可复用的网卡口径与取码扩展位规则.
//
internal static class PnSNicPolicy
{
    /// <summary>
    /// The two bits are read by UsablePortSkipReason; it rejects an adapter with the virtual bit
    /// set or the physical bit clear.
    /// </summary>
    internal const int NcfVirtual = 0x00000001;
    internal const int NcfPhysical = 0x00000004;

    //
    // MachineId 取码扩展位.
    //
    internal const int FpFlagV2 = 0x01;
    /// <summary>
    /// Bit flags combined into FpPlan.Flags. The base plan carries the V2, V1, Legacy and WithMac
    /// bits, and each alternate plan carries V2 alone.
    /// </summary>
    internal const int FpFlagV1 = 0x02;
    internal const int FpFlagLegacy = 0x04;
    internal const int FpFlagWithMac = 0x08;
    internal const int FpFlagAnchor = 0x10;

    //
    // Windows 实体网卡判据.
    // 返回 null = 保留; 返回非空 = 跳过并带人话原因.
    //   characteristics — NCF_* 位; ifType — IANA ifType; physMed — NDIS 物理介质.
    //
    internal static string UsablePortSkipReason(string blob, int characteristics, int ifType, int physMed)
    {
        // The description check runs first, so a needle match rejects an adapter even when its
        // characteristic bits say physical.
        if (!string.IsNullOrEmpty(blob) && LooksLikeVirtualSoftware(blob)) return "非实体网卡";
        if ((characteristics & NcfVirtual) != 0) return "非实体网卡";
        if ((characteristics & NcfPhysical) == 0) return "非实体网卡";

        // These rejections run before the wireless pass, so an adapter matching one of them is
        // skipped even if it also matches the wireless test.
        if (physMed == 10) return "蓝牙网卡";
        if (ifType == 53) return "拨号网卡";
        if (ifType == 131 || ifType == 24) return "非实体网卡";
        if (physMed == 1) return "非实体网卡";

        // 原生 802.11 无线网卡放行.
        if (ifType == 71 || physMed == 9) return null;

        // After the wireless pass, only ifType 0 or 6 with physMed 0 or 14 survives, and both zero
        // is rejected. Example: ifType 6 with physMed 0 returns null.
        if (ifType != 0 && ifType != 6) return "非有线网卡";
        if (physMed != 0 && physMed != 14) return "非有线网卡";
        if (ifType == 0 && physMed == 0) return "非实体网卡";
        return null;
    }

    /// <summary>
    /// Case-insensitive substring search over VirtualSoftwareNeedles; the first hit returns true.
    /// </summary>
    internal static bool LooksLikeVirtualSoftware(string blob)
    {
        if (string.IsNullOrEmpty(blob)) return false;
        foreach (var needle in VirtualSoftwareNeedles)
        {
            if (blob.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    //
    // 虚拟 / 隧道类网卡的软件描述关键字 (不区分大小写的子串匹配).
    //
    internal static readonly string[] VirtualSoftwareNeedles = new[]
    {
        "Hyper-V", "HyperV", "vmsmp", "VMSMP", "vEthernet", "WSL",
        "VMware", "VirtualBox", "Virtual Adapter", "TAP-Windows",
        "WireGuard", "Docker", "Wintun", "Mihomo",
        "Meta Tunnel", "Clash", "WAN Miniport", "Teredo",
        "isatap", "6to4", "Kernel Debug", "Npcap Loopback",
    };

    //
    // 虚拟网卡 MAC 前缀 (大写无分隔符).
    //
    internal static readonly string[] VirtualMacPrefixes = new[]
    {
        // Sophos / Check Point Sandboxing bridge — 非独立实体口, 复用宿主 NIC0 MAC.
        "00FF",
        // VMware
        "005056", "000C29", "001C14", "000569",
        // QEMU / KVM
        "525400",
        // VirtualBox
        "080027", "0A0027",
        // Hyper-V
        "00155D",
        // Parallels
        "001C42",
        // Xen
        "00163E",
    };

    //
    // Linux 虚拟网卡接口名前缀.
    //
    internal static readonly string[] LinuxVirtualNamePrefixes = new[]
    {
        "veth", "docker", "br-", "virbr", "tun", "tap", "bond", "vlan", "macvlan", "ip6tnl",
    };

    //
    // Linux 实体网卡判据: 排除 lo / 虚拟名前缀 / 虚拟设备 / 无 device 链接的口; 无线放行, 其余须为以太网.
    //
    internal static bool IsLinuxPhysicalPort(
        string ifName, bool isVirtualDevice, bool hasDeviceLink, int arpType, bool isWireless)
    {
        // Name tests run before the device flags. Prefixes match case-insensitively at the start,
        // so "bond0" and "vlan10" are both rejected.
        if (string.IsNullOrEmpty(ifName)) return false;
        if (string.Equals(ifName, "lo", StringComparison.OrdinalIgnoreCase)) return false;
        foreach (var prefix in LinuxVirtualNamePrefixes)
        {
            if (ifName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        }

        if (isVirtualDevice) return false;

        // 无 device 链接 = 非实体口.
        if (!hasDeviceLink) return false;

        // Wireless lacks the ARPHRD_ETHER requirement, admitted.
        if (isWireless) return true;

        // Pure ethernet (UTP / AUI / Fiber, etc.) — arpType == 1.
        return arpType == 1;
    }

    //
    // MachineId 可用 MAC: 须为 12 位十六进制 (分隔符 - : . 空格忽略);
    // 拒绝全零 / 全 FF / 本地管理位 / 虚拟网卡前缀.
    //
    internal static bool IsAcceptableMachineIdMac(string mac)
    {
        if (string.IsNullOrWhiteSpace(mac)) return false;

        // Any character other than a hex digit or one of - : . space rejects the whole input. For
        // example, "00-1a-2B-3c-4D-5E" cleans to "001A2B3C4D5E".
        var cleaned = new StringBuilder(12);
        string clean;
        foreach (var c in mac)
        {
            if (IsHexDigit(c))
            {
                cleaned.Append(char.ToUpperInvariant(c));
                continue;
            }

            if (c is '-' or ':' or '.' or ' ') continue;
            return false;
        }

        if (cleaned.Length != 12) return false;

        clean = cleaned.ToString();

        // All-zero and all-F are rejected before the address-bit test. For example, "0A1B2C3D4E5F"
        // has first octet 0x0A with bit 0x02 set, so it fails.
        if (clean == "000000000000" || clean == "FFFFFFFFFFFF") return false;
        // Bit 1 of the first octet = locally administered bit.
        if ((ParseHexByte(clean, 0) & 0x02) != 0) return false;

        // Ordinal match on the uppercase cleaned text. The four-character "00FF" entry catches any
        // MAC that begins 00:FF.
        foreach (var prefix in VirtualMacPrefixes)
        {
            if (clean.StartsWith(prefix, StringComparison.Ordinal)) return false;
        }

        return true;
    }

    /// <summary>
    /// Produces uppercase hex bytes joined by '-', for example {0x00, 0x1A, 0xFF} gives "00-1A-FF".
    /// Null or empty input gives "".
    /// </summary>
    internal static string FormatMacAddress(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return "";
        var sb = new StringBuilder(bytes.Length * 3);
        for (var i = 0; i < bytes.Length; i++)
        {
            if (i > 0) sb.Append('-');
            sb.Append(bytes[i].ToString("X2"));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Trims whitespace first and NUL characters second; null becomes "".
    /// </summary>
    internal static string CleanHardware(string value)
        => (value ?? "").Trim().Trim('\0');

    internal static bool IsJunkHardware(string value)
    {
        // Blank text, a single character, known placeholders, and strings made only of '0' or only
        // of 'F' are junk. Because the text is uppercased first, "ff" is junk too.
        if (string.IsNullOrWhiteSpace(value)) return true;
        var t = value.Trim();
        if (t.Length < 2) return true;
        var u = t.ToUpperInvariant();
        return u == "NONE"
            || u == "N/A"
            || u == "NA"
            || u == "NULL"
            || u == "DEFAULT STRING"
            || u == "DEFAULTSTRING"
            || u.IndexOf("TO BE FILLED", StringComparison.OrdinalIgnoreCase) >= 0
            || u.IndexOf("O.E.M.", StringComparison.OrdinalIgnoreCase) >= 0
            || u == "SYSTEM SERIAL NUMBER"
            || u == "0"
            || u == "UNKNOWN"
            || u == "NOT SPECIFIED"
            || u.Trim('0').Length == 0
            || u.Trim('F').Length == 0;
    }

    /// <summary>
    /// Keeps only the text after "\Device\", then drops an "NPF_" prefix and braces and lowercases
    /// the rest. For example, "\Device\NPF_{ABC-1}" gives "abc-1".
    /// </summary>
    internal static string NormalizeGuid(string id)
    {
        if (string.IsNullOrEmpty(id)) return "";

        var value = id.Trim();
        var pos = value.IndexOf(@"\Device\", StringComparison.OrdinalIgnoreCase);
        if (pos >= 0)
            value = value.Substring(pos + @"\Device\".Length);

        if (value.StartsWith("NPF_", StringComparison.OrdinalIgnoreCase))
            value = value.Substring(4);

        return value.Trim('{', '}').Trim().ToLowerInvariant();
    }

    //
    // 指纹候选展开 (纯函数).
    //
    // 首个 plan = 基准 slots, 带全部候选 MAC.
    // 其后每个与 slots[5] 不同且非垃圾值的盘序列号替换 slots[5] 成一个 plan;
    // 每个与 slots[4] 不同的候选 MAC 替换 slots[4] 成一个 plan.
    //
    internal static List<FpPlan> ExpandMachineIdPlans(
        string[] slots,
        IReadOnlyList<string> candidateMacs,
        IReadOnlyList<string> candidateDiskSerials)
    {
        // slots must not be null. Null candidate lists count as empty, and the base plan reuses
        // the caller's slots array while alternates get clones.
        if (slots == null) throw new ArgumentNullException(nameof(slots));
        var macs = candidateMacs == null ? new List<string>() : new List<string>(candidateMacs);
        var plans = new List<FpPlan>();
        plans.Add(new FpPlan(slots, macs.ToArray(), FpFlagV2 | FpFlagV1 | FpFlagLegacy | FpFlagWithMac));

        var baseDisk = slots.Length > 5 ? (slots[5] ?? "") : "";
        if (candidateDiskSerials != null)
        {
            foreach (var raw in candidateDiskSerials)
            {
                var ds = CleanHardware(raw);
                if (IsJunkHardware(ds)) continue;
                // Disk serials compare ordinally, while MACs compare ignoring case. Example:
                // slots[5]="S1" and disks {"S1","N/A","S2"} add only one plan, for "S2".
                if (string.Equals(ds, baseDisk, StringComparison.Ordinal)) continue;

                var altSlots = (string[])slots.Clone();
                altSlots[5] = ds;
                plans.Add(new FpPlan(altSlots, null, FpFlagV2));
            }
        }

        var baseMac = slots.Length > 4 ? (slots[4] ?? "") : "";
        foreach (var altMac in macs)
        {
            if (string.IsNullOrEmpty(altMac)) continue;
            // MAC candidates are not cleaned or junk-filtered; only empty entries and those equal
            // to slots[4] are skipped. Example: slots[4]="AA" and macs {"aa","BB"} add one plan,
            // for "BB".
            if (string.Equals(altMac, baseMac, StringComparison.OrdinalIgnoreCase)) continue;
            var altSlots = (string[])slots.Clone();
            altSlots[4] = altMac;
            plans.Add(new FpPlan(altSlots, null, FpFlagV2));
        }
        return plans;
    }

    /// <summary>
    /// Holds references without copying. Macs is set only on the base plan and is null on every
    /// alternate.
    /// </summary>
    internal sealed class FpPlan
    {
        public readonly string[] Slots;
        public readonly string[] Macs;
        public readonly int Flags;

        public FpPlan(string[] slots, string[] macs, int flags)
        {
            Slots = slots;
            Macs = macs;
            Flags = flags;
        }
    }

    private static bool IsHexDigit(char c)
        => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');

    /// <summary>
    /// Combines two characters into a value from 0 to 255; HexVal maps a non-hex character to 0,
    /// and callers pass cleaned hex.
    /// </summary>
    private static int ParseHexByte(string hex, int index)
    {
        var high = HexVal(hex[index]);
        var low = HexVal(hex[index + 1]);
        return (high << 4) | low;
    }

    private static int HexVal(char c)
    {
        if (c >= '0' && c <= '9') return c - '0';
        if (c >= 'a' && c <= 'f') return c - 'a' + 10;
        if (c >= 'A' && c <= 'F') return c - 'A' + 10;
        return 0;
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Garlavex.PnS;

/// <summary>
/// 物理盘序列号候选 (Linux: /sys/block 下各盘的 device/serial, 跳过 loop / ram / dm 设备)。
/// Sorted by device name so the order is stable between runs; no disk gives an empty list.
/// </summary>
internal static class PnSPhysicalDiskSerial
{
    const string SysBlock = "/sys/block";
    static readonly string[] SkippedPrefixes = { "loop", "ram", "dm-" };

    internal static IReadOnlyList<string> EnumerateCandidateSerials()
    {
        var serials = new List<string>();
        if (!Directory.Exists(SysBlock))
        {
            return serials;
        }

        var devices = new List<string>(Directory.GetFileSystemEntries(SysBlock));
        // Ordinal sort keeps the order independent of culture and of the directory listing.
        devices.Sort(StringComparer.Ordinal);
        foreach (var device in devices)
        {
            var name = Path.GetFileName(device);
            // Prefixes match ordinally and case-sensitively.
            if (Array.Exists(SkippedPrefixes, p => name.StartsWith(p, StringComparison.Ordinal)))
            {
                continue;
            }

            var serialPath = Path.Combine(device, "device", "serial");
            try
            {
                if (!File.Exists(serialPath))
                {
                    continue;
                }
                // Whitespace is trimmed first, then NUL padding. An empty result is skipped, and
                // duplicate serials are kept.
                var serial = File.ReadAllText(serialPath).Trim().Trim('\0');
                if (serial.Length > 0)
                {
                    serials.Add(serial);
                }
            }
            catch (Exception ex)
            {
                // One unreadable disk is logged and skipped; the remaining disks are still read.
                var stack = ex.StackTrace ?? string.Empty;
                Trace.TraceError("[Garlavex.PnS.PnSPhysicalDiskSerial] 读 {0} 失败, 跳过: {1}: {2}\n{3}",
                    serialPath, ex.GetType().Name, ex.Message, stack.Length > 500 ? stack.Substring(0, 500) : stack);
            }
        }
        return serials;
    }
}

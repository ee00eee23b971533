/*
 * Builds a machine fingerprint from hardware and OS identifiers and hashes it with SHA-256. On
 * Windows the identifiers come from the registry, the raw SMBIOS firmware table, network
 * interfaces and the system volume; elsewhere they come from PnSDeviceInfoLinux helpers.
 * CollectFpSlots gathers thirteen values in a fixed order. BuildRawFingerprintV2 turns them into
 * one raw string, while MatchesCertificateMachineId expands them over every candidate MAC and disk
 * serial and accepts any matching hash. The SMBIOS UUID and processor ID are cached in two static
 * fields, which ReadSmbiosSystemUuid must fill before GetCpuId can return anything.
 */
using Garlavex.PnS.Ledger;
using Garlavex.PnS.Service.Core;
using Garlavex.PnS.Service.Platform.Linux;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;

namespace Garlavex.PnS;

internal static class PnSDeviceInfoHelper
{
    // 按 Class GUID 枚举即可 (无需指针遍历 MULTI_SZ)
    private const string NicClassKey =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// Standard read access mask for every read-only open of an HKLM key in this class.
    /// </summary>
    private const uint KEY_READ = 0x20019;
    /// <summary>
    /// Access mask used only when PurgeLegacyFingerprintMac opens the license key to delete a
    /// value.
    /// </summary>
    private const uint QUERY_SET_AND_CREATE_SUBKEY = 0x20006;
    /// <summary>
    /// Root key for LicenseRegistryConst.RegistryPath, kept as an int and cast to nint with
    /// unchecked where it is opened.
    /// </summary>
    private const int LICENSE_REGISTRY_ROOT_HKEY = unchecked((int)0x80000002);
    private static readonly nint HKEY_LOCAL_MACHINE = unchecked((nint)0x80000002u);
    /// <summary>
    /// Provider signature passed to GetSystemFirmwareTable to request the raw SMBIOS table that
    /// ReadSmbiosSystemUuid walks.
    /// </summary>
    private const uint SmbiosProviderSignature = 0x52534D42;
    /// <summary>
    /// SMBIOS System Information structure; its UUID starts at offset 8 of the formatted area.
    /// </summary>
    private const byte SMBIOS_TYPE_SYSTEM_INFO = 1;
    /// <summary>
    /// SMBIOS Processor Information structure; its 8-byte processor ID starts at offset 0x20.
    /// </summary>
    private const byte SMBIOS_TYPE_PROCESSOR_INFO = 4;

    /// <summary>
    /// The registry imports return a Win32 error code, and callers treat only 0 as success;
    /// GetLastError is never read.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegOpenKeyExW(nint hKey, string lpSubKey, uint ulOptions, uint samDesired, out nint phkResult);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegCreateKeyExW(nint hKey, string lpSubKey, uint Reserved, string lpClass, uint dwOptions, uint samDesired, nint lpSecurityAttributes, out nint phkResult, nint lpdwDisposition);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegSetValueExW(nint hKey, string lpValueName, uint Reserved, uint dwType, byte[] lpData, uint cbData);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegDeleteValueW(nint hKey, string lpValueName);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegEnumKeyExW(nint hKey, uint dwIndex, StringBuilder lpName, ref uint lpcchName, nint lpReserved, nint lpClass, nint lpcchClass, nint lpftLastWriteTime);

    /// <summary>
    /// Called twice by ReadRegistryValue: first with a null buffer to learn the size, then to fill
    /// a buffer of that size.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegQueryValueExW(nint hKey, string lpValueName, nint lpReserved, out uint lpType, byte[]? lpData, ref uint lpcbData);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int RegCloseKey(nint hKey);

    /// <summary>
    /// With a null buffer and size 0 it returns the size needed, which ReadSmbiosSystemUuid uses to
    /// allocate before the second call.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint firmwareTableProviderSignature, uint firmwareTableID, byte[]? firmwareTableBuffer, uint bufferSize);

    /// <summary>
    /// Used only to read the serial number of the system drive's volume.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(string lpRootPathName, StringBuilder lpVolumeNameBuffer, uint nVolumeNameSize, out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength, out uint lpFileSystemFlags, StringBuilder lpFileSystemNameBuffer, uint nFileSystemNameSize);

    internal static string GetMachineId()
    {
        // Every call collects all slots again, so each one repeats the registry, firmware and
        // network enumeration work.
        return HashRaw(BuildRawFingerprintV2());
    }

    internal static string GetRawFingerprint()
    {
        // Gives the unhashed text behind GetMachineId, built the same way.
        return BuildRawFingerprintV2();
    }

    internal static string GetDeviceName()
    {
        // Falls back in order: Environment.MachineName, then Environment.UserName when the name is
        // blank or the read throws.
        try
        {
            var value = Environment.MachineName;
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }
        catch (InvalidOperationException ex) // CS1058: 仅提首 500 字符
        {
            // The pattern binds the stack trace (null becomes empty) to a local inside the
            // expression and cuts it to its first 500 characters; every log call in this class
            // uses it.
            Trace.TraceError("[Garlavex.PnS.PnSDeviceInfoHelper] GetDeviceName 取 MachineName 失败 (跳下一 fallback): {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message,
                (ex.StackTrace ?? string.Empty) is var _stk0 && _stk0.Length > 500 ? _stk0[..500] : _stk0);
        }
        catch (Exception ex)
        {
            Trace.TraceError("[Garlavex.PnS.PnSDeviceInfoHelper] GetDeviceName 取 MachineName 失败 (跳下一 fallback): {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message,
                (ex.StackTrace ?? string.Empty) is var _stk1 && _stk1.Length > 500 ? _stk1[..500] : _stk1);
        }
        // The user name is returned as is, without a blank check.
        return Environment.UserName;
    }

    internal static string GetPrimaryMacAddress()
    {
        // Order of preference: first sorted PCI Ethernet MAC, then first sorted USB Ethernet MAC,
        // then first sorted wireless MAC.
        try
        {
            CollectPhysicalMacs(out var pciMacs, out var usbMacs);
            if (pciMacs.Count > 0)
                return pciMacs[0];
            if (usbMacs.Count > 0)
                return usbMacs[0];

            // Wireless adapters are filtered only by interface type and PnSNicPolicy, not by the
            // registry checks that MatchesPhysicalEthernet applies to wired ones.
            var wireless = new List<string>();
            foreach (var item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
                    continue;
                var physical = item.GetPhysicalAddress();
                if (physical == null)
                    continue;
                var bytes = physical.GetAddressBytes();
                if (bytes.Length == 0)
                    continue;
                var mac = FormatMac(bytes);
                if (PnSNicPolicy.IsAcceptableMachineIdMac(mac))
                    wireless.Add(mac);
            }

            // Sorting makes the choice independent of enumeration order; FormatMac emits
            // uppercase, so the comparison is effectively ordinal.
            wireless.Sort(StringComparer.OrdinalIgnoreCase);
            if (wireless.Count > 0)
                return wireless[0];
        }
        catch (Exception ex)
        {
            Trace.TraceError("[Garlavex.PnS.PnSDeviceInfoHelper] GetPrimaryMacAddress 取 MAC 失败 (跳下一 fallback): {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message,
                (ex.StackTrace ?? string.Empty) is var _stk2 && _stk2.Length > 500 ? _stk2[..500] : _stk2);
        }
        // An empty string means no acceptable MAC was found or enumeration threw, and it becomes
        // the MAC slot as is.
        return "";
    }

    internal static bool MatchesCertificateMachineId(string certMachineId)
    {
        // Empty, "*" or "ANY" certificate ids match any machine without collecting hardware at
        // all.
        if (IsUnboundMachineId(certMachineId))
            return true;

        // Each candidate raw fingerprint is hashed and compared with PnSHex.SameMachineId, and the
        // method returns at the first match. A certificate computed with a different listed MAC or
        // disk serial can therefore still match, as far as the plans from PnSNicPolicy cover it.
        foreach (var raw in BuildRawFingerprintCandidates())
        {
            if (PnSHex.SameMachineId(HashRaw(raw), certMachineId))
                return true;
        }
        return false;
    }

    private static bool IsUnboundMachineId(string certMachineId)
    {
        // Null and whitespace-only values both trim to "", and the "ANY" test ignores case, so "
        // any " counts as unbound.
        var value = certMachineId?.Trim() ?? "";
        return value.Length == 0 || value == "*"
            || string.Equals(value, "ANY", StringComparison.OrdinalIgnoreCase);
    }

    internal static void PurgeLegacyFingerprintMac()
    {
        // Windows only; elsewhere nothing is deleted.
        if (!PnSNativeLibrary.IsWindows)
            return;

        // 删前经试用账本闸口过账: 仅授权过的安全删除原因可以触及, 其余拒删。
        var seal = TrialLedgerSeal.Probe();
        // The delete happens only when the trial ledger probe's verdict allows the
        // "FingerprintMac" reason; on denial it logs both reasons and returns before any registry
        // access.
        if (!TrialLedgerSeal.AllowManagedDelete("FingerprintMac",
                seal.Verdict, out var sealDeny))
        {
            Trace.TraceError(
                "[Garlavex.PnS.PnSDeviceInfoHelper] PurgeLegacyFingerprintMac 试用账本收口拒删: {0}; {1}",
                sealDeny, seal.Reason);
            return;
        }

        // Starts at zero so the finally block closes the handle only if RegOpenKeyExW actually
        // produced one.
        nint key = nint.Zero;
        try
        {
            if (RegOpenKeyExW(unchecked((nint)LICENSE_REGISTRY_ROOT_HKEY),
                    LicenseRegistryConst.RegistryPath, 0, QUERY_SET_AND_CREATE_SUBKEY, out key) == 0 && key != nint.Zero)
            {
                // The result is ignored, so a value that is already gone is not reported.
                RegDeleteValueW(key, "FingerprintMac");
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError("[Garlavex.PnS.PnSDeviceInfoHelper] PurgeLegacyFingerprintMac 失败: {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message,
                (ex.StackTrace ?? string.Empty) is var _stk3 && _stk3.Length > 500 ? _stk3[..500] : _stk3);
        }
        finally
        {
            if (key != nint.Zero)
                RegCloseKey(key);
        }
    }

    /// <summary>
    /// Splits acceptable wired MACs into PCI and USB lists. Loopback and tunnel interfaces are
    /// skipped, and each interface must pass MatchesPhysicalEthernet on its Id. Duplicates are
    /// dropped within each list.
    /// </summary>
    private static void CollectPhysicalMacs(out List<string> pci, out List<string> usb)
    {
        pci = new List<string>();
        usb = new List<string>();
        try
        {
            foreach (var item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || item.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                // For every interface this and IsUsbNic each reopen and walk the NIC class key, so
                // registry cost grows with the number of adapters.
                if (!MatchesPhysicalEthernet(item.Id ?? ""))
                    continue;

                var physical = item.GetPhysicalAddress();
                if (physical == null)
                    continue;
                var bytes = physical.GetAddressBytes();
                if (bytes.Length == 0)
                    continue;
                var mac = FormatMac(bytes);
                if (!PnSNicPolicy.IsAcceptableMachineIdMac(mac))
                    continue;

                // A USB adapter goes only into the USB list; the continue keeps it out of the PCI
                // list.
                if (IsUsbNic(item.Id ?? ""))
                {
                    if (!usb.Contains(mac))
                        usb.Add(mac);
                    continue;
                }

                if (!pci.Contains(mac))
                    pci.Add(mac);
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError("[Garlavex.PnS.PnSDeviceInfoHelper] CollectPhysicalMacs 枚举网卡失败: {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message,
                (ex.StackTrace ?? string.Empty) is var _stk4 && _stk4.Length > 500 ? _stk4[..500] : _stk4);
        }

        // Sorting happens after the catch, so MACs gathered before an exception are still returned
        // in stable order.
        pci.Sort(StringComparer.OrdinalIgnoreCase);
        usb.Sort(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Produces every candidate MAC for fingerprint expansion: sorted PCI, then sorted USB, then
    /// wireless MACs not already listed.
    /// </summary>
    private static List<string> EnumerateCandidateMacs()
    {
        CollectPhysicalMacs(out var pci, out var usb);
        var ordered = new List<string>();
        ordered.AddRange(pci);
        ordered.AddRange(usb);

        try
        {
            foreach (var item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
                    continue;
                var physical = item.GetPhysicalAddress();
                if (physical == null)
                    continue;
                var bytes = physical.GetAddressBytes();
                if (bytes.Length == 0)
                    continue;
                var mac = FormatMac(bytes);
                if (!PnSNicPolicy.IsAcceptableMachineIdMac(mac))
                    continue;
                // Wireless MACs are appended in enumeration order and are not sorted here, unlike
                // in GetPrimaryMacAddress.
                if (!ordered.Contains(mac))
                    ordered.Add(mac);
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError("[Garlavex.PnS.PnSDeviceInfoHelper] EnumerateCandidateMacs 枚举无线 MAC 失败: {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message,
                (ex.StackTrace ?? string.Empty) is var _stk5 && _stk5.Length > 500 ? _stk5[..500] : _stk5);
        }
        return ordered;
    }
    private static string HashRaw(string raw)
    {
        // Null input is hashed as the empty string.
        return PnSLicenseNative.Sha256HexManaged(raw ?? "");
    }

    /// <summary>按网卡类注册表条目判断是否为可用的物理以太口。</summary>
    private static bool MatchesPhysicalEthernet(string instanceId)
    {
        // Off Windows the decision comes entirely from the Linux helper.
        if (!PnSNativeLibrary.IsWindows)
        {
            return PnSDeviceInfoLinux.MatchesPhysicalNic(instanceId);
        }

        if (string.IsNullOrEmpty(instanceId) || !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return false;

        // Braces are stripped from both the interface Id and the registry value, so "{GUID}" and
        // "GUID" compare equal.
        var want = NormalizeNicGuid(instanceId);
        if (want.Length == 0)
            return false;

        nint root = nint.Zero;
        try
        {
            if (RegOpenKeyExW(HKEY_LOCAL_MACHINE, NicClassKey, 0, KEY_READ, out root) != 0 ||
                root == nint.Zero)
            {
                return false;
            }

            // One buffer is reused for all subkeys, and len is reset each pass because
            // RegEnumKeyExW overwrites it with the name length.
            var sb = new StringBuilder(256);
            for (uint i = 0; ; i++)
            {
                var len = (uint)sb.Capacity;
                // Any nonzero result ends the walk, including the normal end-of-items code and
                // names longer than the buffer.
                if (RegEnumKeyExW(root, i, sb, ref len, nint.Zero, nint.Zero, nint.Zero, nint.Zero) != 0)
                    break;

                var subName = sb.ToString();
                // Only four-digit subkey names such as "0007" are adapter instances here; other
                // names are skipped.
                if (subName.Length != 4 || !(subName[0] >= '0' && subName[0] <= '9') || !(subName[1] >= '0' && subName[1] <= '9')
                    || !(subName[2] >= '0' && subName[2] <= '9') || !(subName[3] >= '0' && subName[3] <= '9'))
                {
                    continue;
                }

                nint subKey = nint.Zero;
                try
                {
                    if (RegOpenKeyExW(root, subName, 0, KEY_READ, out subKey) != 0 ||
                        subKey == nint.Zero)
                    {
                        continue;
                    }

                    // The value named by DeployNameConst.NicRegValueName links the class subkey to
                    // the interface Id; it is decoded as UTF-16 with trailing nulls trimmed.
                    var inst = ReadRegistryValue(subKey, DeployNameConst.NicRegValueName);
                    if (inst == null)
                        continue;
                    var got = NormalizeNicGuid(Encoding.Unicode.GetString(inst).TrimEnd('\0').Trim());
                    if (!string.Equals(got, want, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Missing DWORDs read as 0, so a 0 from a starred keyword triggers the read of
                    // the plain-named value.
                    var chars = ReadRegistryDword(subKey, "Characteristics");
                    var typ = ReadRegistryDword(subKey, "*IfType");
                    if (typ == 0)
                        typ = ReadRegistryDword(subKey, "IfType");
                    var phy = ReadRegistryDword(subKey, "*PhysicalMediaType");
                    if (phy == 0)
                        phy = ReadRegistryDword(subKey, "PhysicalMediaType");
                    // Four descriptive strings are joined with spaces for PnSNicPolicy to inspect;
                    // missing values contribute empty strings.
                    var blob = ReadRegistryString(subKey, "DriverDesc") + " "
                               + ReadRegistryString(subKey, "ComponentId") + " "
                               + ReadRegistryString(subKey, "MatchingDeviceId") + " "
                               + ReadRegistryString(subKey, "DeviceInstanceID");
                    // The port counts as physical only when the policy returns no skip reason. The
                    // first matching subkey decides, and later subkeys are never read.
                    return PnSNicPolicy.UsablePortSkipReason(blob, chars, typ, phy) == null;
                }
                finally
                {
                    // Runs on continue and return too, so every opened subkey handle is closed.
                    if (subKey != nint.Zero)
                        RegCloseKey(subKey);
                }
            }
        }
        catch (Exception)
        {
            // 注册表不可用 → 按不匹配处理
        }
        finally
        {
            // Closed after the loop ends, whether it returned, broke or threw.
            if (root != nint.Zero)
                RegCloseKey(root);
        }

        // Reached when no subkey matches the Id, the class key cannot be opened, or an exception
        // was swallowed.
        return false;
    }

    private static bool IsUsbNic(string instanceId)
    {
        // Same dispatch as MatchesPhysicalEthernet: Linux delegates, Windows walks the NIC class
        // key.
        if (!PnSNativeLibrary.IsWindows)
        {
            return PnSDeviceInfoLinux.IsUsbNic(instanceId);
        }

        if (string.IsNullOrEmpty(instanceId) || !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return false;

        var want = NormalizeNicGuid(instanceId);
        if (want.Length == 0)
            return false;

        nint root = nint.Zero;
        try
        {
            if (RegOpenKeyExW(HKEY_LOCAL_MACHINE, NicClassKey, 0, KEY_READ, out root) != 0 ||
                root == nint.Zero)
            {
                return false;
            }

            var sb = new StringBuilder(256);
            for (uint i = 0; ; i++)
            {
                var len = (uint)sb.Capacity;
                if (RegEnumKeyExW(root, i, sb, ref len, nint.Zero, nint.Zero, nint.Zero, nint.Zero) != 0)
                    break;

                var subName = sb.ToString();
                // Only the name length is checked here; unlike MatchesPhysicalEthernet, the four
                // characters are not required to be digits.
                if (subName.Length != 4)
                    continue;

                nint subKey = nint.Zero;
                try
                {
                    if (RegOpenKeyExW(root, subName, 0, KEY_READ, out subKey) != 0 ||
                        subKey == nint.Zero)
                    {
                        continue;
                    }

                    var inst = ReadRegistryValue(subKey, DeployNameConst.NicRegValueName);
                    if (inst == null)
                        continue;
                    var got = NormalizeNicGuid(Encoding.Unicode.GetString(inst).TrimEnd('\0').Trim());
                    if (!string.Equals(got, want, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // The first subkey whose instance value matches decides the result; exceptions
                    // and no match both yield false.
                    return NicSubkeyLooksLikeUsb(subKey);
                }
                finally
                {
                    if (subKey != nint.Zero)
                        RegCloseKey(subKey);
                }
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            if (root != nint.Zero)
                RegCloseKey(root);
        }

        return false;
    }

    /// <summary>子键的设备 ID 带 USB 前缀即视为 USB 网卡</summary>
    private static bool NicSubkeyLooksLikeUsb(nint subKey)
    {
        // 依次看 MatchingDeviceId / DeviceInstanceID / ComponentId, 只认真正的 USB 前缀。
        string[] names = { "MatchingDeviceId", "DeviceInstanceID", "ComponentId" };
        // Checks the three values in order and returns at the first case-insensitive "USB\" or
        // "USBSTOR\" prefix; a "PCI\..." id, or no such value, yields false.
        for (int k = 0; k < names.Length; k++)
        {
            var raw = ReadRegistryValue(subKey, names[k]);
            if (raw == null) continue;
            string s = Encoding.Unicode.GetString(raw).TrimEnd('\0').Trim();
            if (s.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) ||
                s.StartsWith(@"USBSTOR\", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>{guid} 带不带花括号都当同一张卡</summary>
    private static string NormalizeNicGuid(string id)
    {
        // Null or empty gives "". Trim('{','}') removes all leading and trailing braces, so "
        // {AB12} " becomes "AB12".
        if (string.IsNullOrEmpty(id))
            return "";
        return id.Trim().Trim('{', '}').Trim();
    }

    private static int ReadRegistryDword(nint key, string valueName)
    {
        // A missing value or one shorter than 4 bytes reads as 0, which callers also treat as
        // absent. The first 4 bytes are read little-endian whatever the registry type.
        var raw = ReadRegistryValue(key, valueName);
        if (raw == null || raw.Length < 4)
            return 0;
        return BitConverter.ToInt32(raw, 0);
    }

    private static string ReadRegistryString(nint key, string valueName)
    {
        // A missing value gives "". Present data is decoded as UTF-16 with trailing null
        // characters and whitespace trimmed.
        var raw = ReadRegistryValue(key, valueName);
        var s = raw == null ? "" : Encoding.Unicode.GetString(raw).TrimEnd('\0').Trim();
        return s;
    }

    private static bool LooksLikeVirtualSoftware(string blob)
    {
        return PnSNicPolicy.LooksLikeVirtualSoftware(blob);
    }

    /// <summary>系统盘卷序列号 16 进制; 不可用时回退系统盘卷标。</summary>
    internal static string GetDiskSerialNumber()
    {
        // The volume serial comes first; a blank result or an exception falls through to the
        // volume label.
        try
        {
            var serial = GetVolumeSerialNumber();
            if (!string.IsNullOrWhiteSpace(serial))
                return serial;
        }
        catch (Exception ex)
        {
            // CS1058: 仅提首 500 字符
            Trace.TraceError("[Garlavex.PnS.PnSDeviceInfoHelper] GetDiskSerialNumber 取卷序列号失败 (跳下一 fallback): {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message,
                (ex.StackTrace ?? string.Empty) is var _stk6 && _stk6.Length > 500 ? _stk6[..500] : _stk6);
        }

        try
        {
            // Only the drive whose root equals the system drive root, ignoring case, is
            // considered. A blank label or one equal to "CD-ROM" is not used.
            var systemRoot = PathInternal.GetSystemDriveRoot();
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (!string.Equals(drive.RootDirectory?.FullName, systemRoot, StringComparison.OrdinalIgnoreCase))
                    continue;
                var label = drive.VolumeLabel;
                if (!string.IsNullOrWhiteSpace(label) && !string.Equals(label, "CD-ROM", StringComparison.OrdinalIgnoreCase))
                    return label;
            }
        }
        catch (Exception ex)
        {
            // 卷标兜底也挂了再降级空串——CS1058: 仅提首 500 字符
            Trace.TraceError("[Garlavex.PnS.PnSDeviceInfoHelper] GetDiskSerialNumber 取卷标兜底失败: {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message,
                (ex.StackTrace ?? string.Empty) is var _stk7 && _stk7.Length > 500 ? _stk7[..500] : _stk7);
        }
        // Empty when both the serial and the label are unavailable.
        return "";
    }

    /// <summary>首个有效的物理盘序列号 (垃圾值跳过)。</summary>
    internal static string GetPhysicalDiskSerial()
    {
        try
        {
            // Each candidate is cleaned and the first non-junk one is returned. An exception
            // during enumeration gives "" even if earlier candidates were junk.
            foreach (var candidate in PnSPhysicalDiskSerial.EnumerateCandidateSerials())
            {
                var one = CleanHw(candidate);
                if (!IsJunkHw(one))
                    return one;
            }
            return "";
        }
        catch (Exception ex)
        {
            // CS1058: 仅提首 500 字符——这里降级空串等于整机磁盘序列号为空,值得留栈
            Trace.TraceError("[Garlavex.PnS.PnSDeviceInfoHelper] GetPhysicalDiskSerial 枚举物理盘失败, 降级空串: {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message,
                (ex.StackTrace ?? string.Empty) is var _stk8 && _stk8.Length > 500 ? _stk8[..500] : _stk8);
            return "";
        }
    }

    internal static string GetVmMarker()
    {
        // Windows only; other platforms always get an empty marker.
        if (!PnSNativeLibrary.IsWindows)
        {
            return "";
        }

        try
        {
            var vendor = CleanHw(GetRegistryString("HARDWARE\\DESCRIPTION\\System\\BIOS", "SystemManufacturer"));
            var product = CleanHw(GetRegistryString("HARDWARE\\DESCRIPTION\\System\\BIOS", "SystemProductName"));
            var biosVersion = CleanHw(GetRegistryString("HARDWARE\\DESCRIPTION\\System\\BIOS", "BIOSVersion"));
            // Builds "VENDOR|PRODUCT|BIOSVERSION" in upper case, so the marker search below is
            // case-insensitive in effect.
            var composite = (vendor + "|" + product + "|" + biosVersion).ToUpperInvariant();

            string[] vmVendors =
            {
                "VMWARE", "VIRTUAL", "HYPER-V", "MICROSOFT CORPORATION", "VIRTUALBOX", "KVM", "QEMU", "XEN",
                "PARALLELS", "BOCHS", "OPENSTACK", "ALIBABA", "HUAWEI CLOUD"
            };
            // Markers are tried in array order and the first substring hit wins. For example,
            // "INNOTEK GMBH|VIRTUALBOX|VIRTUALBOX" hits "VIRTUAL" before "VIRTUALBOX" and yields
            // "VIRTUAL".
            foreach (var marker in vmVendors)
            {
                if (composite.IndexOf(marker, StringComparison.Ordinal) >= 0)
                {
                    // When the guest VirtualMachineId value exists it is appended, e.g. "QEMU|"
                    // plus the id; otherwise the marker alone is returned.
                    var vmId = CleanHw(GetRegistryString(@"SOFTWARE\Microsoft\Virtual Machine\Guest\Parameters", "VirtualMachineId"));
                    return string.IsNullOrWhiteSpace(vmId) ? marker : (marker + "|" + vmId);
                }
            }
            return "";
        }
        catch (Exception ex)
        {
            // CS1058: 仅提首 500 字符——降级空串等于 vmMarker 恒空,值得留栈
            Trace.TraceError("[Garlavex.PnS.PnSDeviceInfoHelper] GetVmMarker 读 SMBIOS 厂商串失败, 降级空串: {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message,
                (ex.StackTrace ?? string.Empty) is var _stk9 && _stk9.Length > 500 ? _stk9[..500] : _stk9);
            return "";
        }
    }

    internal static string GetWindowsProductKey()
    {
        // The backup default key is accepted only if it contains a dash; otherwise ProductId is
        // used, and "" when both are blank.
        var value = GetRegistryString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SoftwareProtectionPlatform", "BackupProductKeyDefault");
        if (!string.IsNullOrWhiteSpace(value) && value.Contains("-"))
            return value;

        value = GetRegistryString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductId");
        if (!string.IsNullOrWhiteSpace(value))
            return value;

        return "";
    }

    private static string[] CollectFpSlots()
    {
        // Slot order is part of the fingerprint: both PnSLicenseNative.BuildFingerprintCandidates
        // and PnSNicPolicy.ExpandMachineIdPlans receive this array, so reordering or inserting an
        // entry changes every hash. GetCpuId does not depend on GetSystemUuid running first,
        // because it fills the SMBIOS cache itself.
        return new[]
        {
            GetSystemUuid(),
            GetSystemSerial(),
            GetMotherboardId(),
            GetCpuId(),
            GetPrimaryMacAddress(),
            GetPhysicalDiskSerial(),
            GetVmMarker(),
            GetCpuModelString(),
            GetMotherboardIdLegacy(),
            GetSystemUuidLegacy(),
            GetWindowsProductKey(),
            GetDeviceName(),
            GetDiskSerialNumber()
        };
    }

    private static string BuildRawFingerprintV2()
    {
        // Passes no MAC list and flags 1, and takes element 0, so the native call must return at
        // least one candidate.
        return PnSLicenseNative.BuildFingerprintCandidates(CollectFpSlots(), null, 1)[0];
    }

    private static string[] BuildRawFingerprintCandidates()
    {
        // Combines the same slots with the full MAC list and every raw disk serial, so matching
        // also covers hardware other than the primary picks.
        return ExpandFpCandidates(CollectFpSlots(), EnumerateCandidateMacs(), PnSPhysicalDiskSerial.EnumerateCandidateSerials());
    }

    /// <summary>
    /// 按候选 MAC 与盘序列号展开全部指纹原文;
    /// 规划在 <see cref="PnSNicPolicy.ExpandMachineIdPlans"/>.
    /// </summary>
    private static string[] ExpandFpCandidates(string[] slots, IReadOnlyList<string> candidateMacs, IReadOnlyList<string> candidateDiskSerials)
    {
        // Each plan carries its own slots, MACs and flags. The results are concatenated in plan
        // order without removing duplicates.
        var plans = PnSNicPolicy.ExpandMachineIdPlans(slots, candidateMacs, candidateDiskSerials);
        var candidates = new List<string>();
        foreach (var plan in plans)
            candidates.AddRange(PnSLicenseNative.BuildFingerprintCandidates(plan.Slots, plan.Macs, plan.Flags));
        return candidates.ToArray();
    }
    internal static string GetCpuId()
    {
        // Called only to fill s_smbiosProcId as a side effect; the UUID it returns is discarded.
        ReadSmbiosSystemUuid();
        return IsJunkHw(s_smbiosProcId) ? "" : s_smbiosProcId;
    }

    internal static string GetMotherboardId()
    {
        if (!PnSNativeLibrary.IsWindows)
        {
            // On Linux the board serial is checked for junk but not passed through CleanHw.
            var linuxBoard = PnSDeviceInfoLinux.ReadBoardSerial();
            return IsJunkHw(linuxBoard) ? "" : linuxBoard;
        }

        var board = CleanHw(GetRegistryString("HARDWARE\\DESCRIPTION\\System\\BIOS", "BaseBoardSerialNumber"));
        return IsJunkHw(board) ? "" : board;
    }

    internal static string GetSystemUuid()
    {
        var value = ReadSmbiosSystemUuid();
        // Junk values and null UUIDs (all zeros, all F, or not 32 hex characters once dashes are
        // removed) give "".
        return IsJunkHw(value) || IsNullUuid(value) ? "" : value;
    }

    internal static string GetSystemSerial()
    {
        if (!PnSNativeLibrary.IsWindows)
        {
            // On Linux the first non-junk of product serial, board serial and product UUID is
            // used, in that order.
            foreach (var linuxCandidate in new[]
            {
                PnSDeviceInfoLinux.ReadProductSerial(),
                PnSDeviceInfoLinux.ReadBoardSerial(),
                PnSDeviceInfoLinux.ReadProductUuid()
            })
            {
                if (!IsJunkHw(linuxCandidate))
                    return linuxCandidate;
            }

            return "";
        }

        // On Windows only the BIOS SystemSerialNumber registry value is consulted.
        var serial = CleanHw(GetRegistryString("HARDWARE\\DESCRIPTION\\System\\BIOS", "SystemSerialNumber"));
        return IsJunkHw(serial) ? "" : serial;
    }

    internal static string GetCpuModelString()
    {
        // Joins the processor Identifier and VendorIdentifier of CPU 0 as "name|vendor", or just
        // the one present.
        var name = CleanHw(GetRegistryString("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0", "Identifier"));
        var vendor = CleanHw(GetRegistryString("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0", "VendorIdentifier"));
        var joined = JoinHw(name, vendor);
        return IsJunkHw(joined) ? "" : joined;
    }

    internal static string GetMotherboardIdLegacy()
    {
        // Reads the same board serial as GetMotherboardId; only when that is junk does it fall
        // back to "manufacturer|product".
        var serial = CleanHw(GetRegistryString("HARDWARE\\DESCRIPTION\\System\\BIOS", "BaseBoardSerialNumber"));
        if (!IsJunkHw(serial))
            return serial;

        var manufacturer = CleanHw(GetRegistryString("HARDWARE\\DESCRIPTION\\System\\BIOS", "BaseBoardManufacturer"));
        var product = CleanHw(GetRegistryString("HARDWARE\\DESCRIPTION\\System\\BIOS", "BaseBoardProduct"));
        var joined = JoinHw(manufacturer, product);
        return IsJunkHw(joined) ? "" : joined;
    }

    internal static string GetSystemUuidLegacy()
    {
        // Falls back in order: SMBIOS UUID, BIOS system serial, then BIOS product name, each
        // skipped when junk.
        var uuid = ReadSmbiosSystemUuid();
        if (!IsJunkHw(uuid) && !IsNullUuid(uuid))
            return uuid;

        var serial = CleanHw(GetRegistryString("HARDWARE\\DESCRIPTION\\System\\BIOS", "SystemSerialNumber"));
        if (!IsJunkHw(serial))
            return serial;

        var product = CleanHw(GetRegistryString("HARDWARE\\DESCRIPTION\\System\\BIOS", "SystemProductName"));
        return IsJunkHw(product) ? "" : product;
    }

    internal static string GetMachineGuid()
    {
        try
        {
            // The registry read is cleaned with CleanHw; failures log and return "".
            return CleanHw(GetRegistryString(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid"));
        }
        catch (Exception ex)
        {
            // CS1058: 仅提首 500 字符——降级空串会让基线/话术双方串同一空值,值得留栈
            Trace.TraceError("[Garlavex.PnS.PnSDeviceInfoHelper] GetMachineGuid 取 MachineGuid 失败: {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message,
                (ex.StackTrace ?? string.Empty) is var _stk10 && _stk10.Length > 500 ? _stk10[..500] : _stk10);
            return "";
        }
    }

    /// <summary>
    /// Examples: ("a","b") gives "a|b", ("a","") gives "a", ("",null) gives "", and an empty a
    /// returns b unchanged.
    /// </summary>
    private static string JoinHw(string a, string b)
    {
        if (string.IsNullOrEmpty(a))
            return b ?? "";
        if (string.IsNullOrEmpty(b))
            return a;
        return a + "|" + b;
    }

    private static string CleanHw(string value)
    {
        return PnSNicPolicy.CleanHardware(value);
    }

    private static bool IsJunkHw(string value)
    {
        return PnSNicPolicy.IsJunkHardware(value);
    }

    private static bool IsNullUuid(string uuid)
    {
        // Dashes are removed first; any length other than 32 counts as null, so "" and malformed
        // ids are rejected too.
        var compact = (uuid ?? "").Replace("-", "").Trim();
        if (compact.Length != 32)
            return true;

        var allZero = true;
        var allF = true;
        // Both flags start true and any differing character clears them; "FFFFFFFF-ffff-..."
        // counts as all F because both cases are accepted.
        for (var i = 0; i < compact.Length; i++)
        {
            var c = compact[i];
            if (c != '0')
                allZero = false;
            if (c != 'F' && c != 'f')
                allF = false;
        }

        return allZero || allF;
    }

    /// <summary>
    /// Process-wide cache for the SMBIOS UUID and processor ID. Each is written only while still
    /// empty and never reset, so an empty result is retried on the next call.
    /// </summary>
    private static string s_smbiosUuid = "";
    private static string s_smbiosProcId = "";

    private static string ReadSmbiosSystemUuid()
    {
        // On Linux both cache fields come from PnSDeviceInfoLinux instead of a firmware table
        // parse.
        if (!PnSNativeLibrary.IsWindows)
        {
            if (s_smbiosUuid.Length == 0)
                s_smbiosUuid = PnSDeviceInfoLinux.ReadProductUuid();
            if (s_smbiosProcId.Length == 0)
                s_smbiosProcId = PnSDeviceInfoLinux.GetCpuId();
            return s_smbiosUuid;
        }

        try
        {
            // A size under 8 cannot hold the header and one over 1 MiB is refused; both return ""
            // without touching the cache.
            var size = GetSystemFirmwareTable(SmbiosProviderSignature, 0, null, 0);
            if (size < 8 || size > 1024 * 1024)
                return "";
            var buf = new byte[(int)size];
            var written = GetSystemFirmwareTable(SmbiosProviderSignature, 0, buf, size);
            if (written < 8)
                return "";
            // The SMBIOS buffer begins with an 8-byte header whose DWORD at offset 4 is the table
            // length, and the structures start at offset 8.
            var tableLength = BitConverter.ToInt32(buf, 4);
            var start = 8;
            // The end is clamped to the buffer, and a negative length becomes 0, so the loop below
            // does not run.
            var end = Math.Min(buf.Length, start + Math.Max(tableLength, 0));
            var o = start;
            // Each structure has a type byte, a formatted-area length byte, then a string set
            // ending in two zero bytes.
            while (o + 4 <= end)
            {
                var type = buf[o];
                var len = buf[o + 1];
                // A formatted length under 4 is smaller than the header itself, so the walk stops
                // there.
                if (len < 4)
                    break;
                // Type 1 needs length 0x19 or more so the 16 UUID bytes at offsets 8 through 0x17
                // are inside the structure and the buffer.
                if (type == SMBIOS_TYPE_SYSTEM_INFO && len >= 0x19 && o + 0x18 < end)
                {
                    if (s_smbiosUuid.Length == 0)
                        s_smbiosUuid = FormatSmbiosUuid(buf, o + 8);
                }
                else if (type == SMBIOS_TYPE_PROCESSOR_INFO && len >= 0x28 && o + 0x27 < end)
                {
                    if (s_smbiosProcId.Length == 0)
                        s_smbiosProcId = BitConverter.ToString(buf, o + 0x20, 8).Replace("-", "");
                }
                // The string set begins after the formatted area. For len 0x1B at o 8, scanning
                // starts at 0x23; if bytes 0x23 and 0x24 are both zero, the next structure begins
                // at 0x25.
                var k = o + len;
                while (k + 1 < end && !(buf[k] == 0 && buf[k + 1] == 0))
                    k++;
                o = k + 2;
            }
        }
        catch (Exception)
        {
            // On an exception, whatever UUID was cached before the failure is returned.
            return s_smbiosUuid;
        }

        return s_smbiosUuid;
    }

    private static string FormatSmbiosUuid(byte[] buf, int o)
    {
        // The first three UUID fields are byte-reversed and the last eight bytes kept in order.
        // Bytes 01 02 03 04 05 06 07 08 09 … give "04030201-0605-0807-09…".
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0:X2}{1:X2}{2:X2}{3:X2}-{4:X2}{5:X2}-{6:X2}{7:X2}-{8:X2}{9:X2}-{10:X2}{11:X2}{12:X2}{13:X2}{14:X2}{15:X2}",
            buf[o + 3], buf[o + 2], buf[o + 1], buf[o + 0], buf[o + 5], buf[o + 4], buf[o + 7], buf[o + 6],
            buf[o + 8], buf[o + 9], buf[o + 10], buf[o + 11], buf[o + 12], buf[o + 13], buf[o + 14], buf[o + 15]);
    }

    private static string FormatMac(byte[] bytes)
    {
        // Uppercase hex pairs joined by dashes: {0x00,0x1A,0x2B} gives "00-1A-2B", and an empty
        // array gives "".
        var sb = new StringBuilder(bytes.Length * 3);
        for (var i = 0; i < bytes.Length; i++)
        {
            if (i > 0)
                sb.Append('-');
            sb.Append(bytes[i].ToString("X2"));
        }

        return sb.ToString();
    }

    private static string GetVolumeSerialNumber()
    {
        // On Linux an equivalent value comes from the helper; on Windows the system drive root is
        // queried.
        if (!PnSNativeLibrary.IsWindows)
        {
            return PnSDeviceInfoLinux.GetVolumeSerialEquivalent();
        }

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return "";

        var rootPath = new StringBuilder(261);
        var volumeName = new StringBuilder(261);
        uint serial;
        uint maxComponent;
        uint fsFlags;
        var ok = GetVolumeInformationW(PathInternal.GetSystemDriveRoot(), volumeName, (uint)volumeName.Capacity,
            out serial, out maxComponent, out fsFlags, rootPath, (uint)rootPath.Capacity);
        if (!ok)
            return "";

        // The 32-bit serial becomes eight uppercase hex digits, e.g. 0x1234ABCD gives "1234ABCD".
        return serial.ToString("X8");
    }

    private static string GetRegistryString(string subKeyPath, string valueName)
    {
        // Off Windows the value is read through Registry.LocalMachine and returned via ToString; a
        // missing key or value, or an exception, gives "".
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(subKeyPath);
                var value = key == null ? null : key.GetValue(valueName);
                return value == null ? "" : value.ToString();
            }
            catch (Exception ex)
            {
                Trace.TraceError("[Garlavex.PnS.PnSDeviceInfoHelper] GetRegistryString Linux 替身 {0}\\{1} 读取失败: {2}: {3}\n{4}",
                    subKeyPath, valueName, ex.GetType().Name, ex.Message,
                    (ex.StackTrace ?? string.Empty) is var _stk11 && _stk11.Length > 500 ? _stk11[..500] : _stk11);
                return "";
            }
        }

        try
        {
            nint key = nint.Zero;
            // Reads through HKEY_LOCAL_MACHINE; an open failure or a missing value falls through
            // to "".
            if (RegOpenKeyExW(HKEY_LOCAL_MACHINE, subKeyPath, 0, KEY_READ, out key) == 0 && key != nint.Zero)
            {
                try
                {
                    var raw = ReadRegistryValue(key, valueName);
                    // The raw bytes are decoded as UTF-16 without trimming trailing nulls; callers
                    // such as CleanHw deal with that.
                    if (raw != null)
                        return Encoding.Unicode.GetString(raw);
                }
                finally
                {
                    // The inner finally closes the key on both the return and the fall-through
                    // paths.
                    RegCloseKey(key);
                }
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError("[Garlavex.PnS.PnSDeviceInfoHelper] GetRegistryString {0}\\{1} 失败: {2}: {3}\n{4}",
                subKeyPath, valueName, ex.GetType().Name, ex.Message,
                (ex.StackTrace ?? string.Empty) is var _stk12 && _stk12.Length > 500 ? _stk12[..500] : _stk12);
        }
        return "";
    }

    private static byte[]? ReadRegistryValue(nint key, string valueName)
    {
        uint size = 0;
        // The first query passes a null buffer so size receives the byte count; the value type is
        // ignored.
        if (RegQueryValueExW(key, valueName, nint.Zero, out _, null, ref size) != 0)
            return null;

        // A zero-size value yields an empty array, not null. If the value grows between the two
        // calls, the second query fails and null is returned.
        var data = new byte[(int)size];
        if (RegQueryValueExW(key, valueName, nint.Zero, out _, data, ref size) != 0)
            return null;

        return data;
    }
}

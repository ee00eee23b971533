/*
 * Finds the product's managed library, native core, service DLL and kernel driver on disk, then
 * hashes, versions and signature-checks them for license binding. It also holds the license
 * certificate, whose fields are fed in fixed orders to signing and canonicalization.
 * TryCollectBindInfo drives the collection. The path finders build candidates with CombineBase or
 * CombineCwd, and FirstExisting accepts the first one whose file name matches exactly,
 * case-sensitively. On Windows the driver path comes from the registered service's ImagePath when
 * one exists. Failures come back as an empty string or false, and caught exceptions are written to
 * Trace instead of propagating.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Garlavex.PnS
{
    /// <summary>
    /// Plain data for a license certificate; string fields default to "" so the signing sequences
    /// below yield empty text rather than null for unset fields, and MaxDevices stays null until
    /// set so its absence serializes as "".
    /// </summary>
    internal class PnSLicenseCertificate
    {
        public string CertificateId { get; set; } = "";
        public string ProductType { get; set; } = "";
        public string LicenseType { get; set; } = "";
        public string ActivationCode { get; set; } = "";
        public string MachineId { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string EnterpriseId { get; set; } = "";
        public string EnterpriseName { get; set; } = "";
        public int? MaxDevices { get; set; }
        public string IssueDate { get; set; } = "";
        public string ExpirationDate { get; set; } = "";
        public string Platform { get; set; } = "";
        public string SystemVersion { get; set; } = "";
        public string SdkVersion { get; set; } = "";
        public int Version { get; set; } = 0;
        public string LibraryVersion { get; set; } = "";
        public string CoreVersion { get; set; } = "";
        public string DriverVersion { get; set; } = "";
        public string LibraryHash { get; set; } = "";
        public string CoreHash { get; set; } = "";
        public string DriverHash { get; set; } = "";
        public string ServiceHash { get; set; } = "";
        public string Entitlement { get; set; } = "";
        public string ReleaseId { get; set; } = "";
        public string LibraryName { get; set; } = "";
        public string CoreName { get; set; } = "";
        public string DriverName { get; set; } = "";
        public string SignatureAlgorithm { get; set; } = "";
        public string SignatureFormat { get; set; } = "";
        public string Signature { get; set; } = "";
        internal const string SdkDateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// A numeric string wins only when it names a defined enum member; an undefined number such
        /// as "99" falls through to the name checks and ends as None. Names match
        /// case-insensitively, so "personal" gives Personal, and anything else gives None.
        /// </summary>
        public PnSLicenseType GetLicenseTypeEnum()
        {
            if (int.TryParse(LicenseType, out int raw) && Enum.IsDefined(typeof(PnSLicenseType), raw))
            {
                return (PnSLicenseType)raw;
            }
            if (string.Equals(LicenseType, "Personal", StringComparison.OrdinalIgnoreCase))
                return PnSLicenseType.Personal;
            if (string.Equals(LicenseType, "Enterprise", StringComparison.OrdinalIgnoreCase))
                return PnSLicenseType.Enterprise;
            return PnSLicenseType.None;
        }

        /// <summary>
        /// A blank ProductType counts as allowed. Otherwise the value is trimmed and lowercased
        /// before comparison, so " PROFINET " passes, while "profinet-x" does not.
        /// </summary>
        internal bool IsProductTypeAllowed()
        {
            if (string.IsNullOrWhiteSpace(ProductType))
                return true;
            string p = ProductType.Trim().ToLowerInvariant();
            return p == "profinet" || p == "pns" || p == "pnslave";
        }

        /// <summary>
        /// True when at least one of the three component hashes is present; whitespace-only values
        /// count as absent, and ServiceHash is not consulted.
        /// </summary>
        internal bool HasBindHashes()
        {
            return !string.IsNullOrWhiteSpace(LibraryHash)
                || !string.IsNullOrWhiteSpace(CoreHash)
                || !string.IsNullOrWhiteSpace(DriverHash);
        }

        /// <summary>
        /// Yields the 12 signed values in a fixed order, with Version and MaxDevices formatted in
        /// the invariant culture. Reordering or inserting a value changes the signed text and
        /// breaks agreement with already issued signatures; Signature itself is never part of the
        /// sequence.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<string> GetSignedFieldValuesV1_12()
        {
            yield return Version.ToString(System.Globalization.CultureInfo.InvariantCulture);
            yield return CertificateId;
            yield return LicenseType;
            yield return MachineId;
            yield return EnterpriseId ?? "";
            yield return EnterpriseName ?? "";
            yield return MaxDevices?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
            yield return IssueDate ?? "";
            yield return ExpirationDate ?? "";
            yield return Platform ?? "";
            yield return SystemVersion ?? "";
            yield return SdkVersion ?? "";
        }

        /// <summary>3.24 证书字段 29 项（含有效期）。</summary>
        internal System.Collections.Generic.IEnumerable<string> GetSignedFieldValuesV3_29()
        {
            // Order is part of the signed content: ExpirationDate and ServiceHash come last, after
            // the signature algorithm and format, and Signature itself is excluded. Every string
            // is coalesced to "", and MaxDevices uses invariant digits, so a null field and an
            // empty one serialize identically.
            yield return Version.ToString(System.Globalization.CultureInfo.InvariantCulture);
            yield return CertificateId ?? "";
            yield return ProductType ?? "";
            yield return Entitlement ?? "";
            yield return LicenseType ?? "";
            yield return ActivationCode ?? "";
            yield return MachineId ?? "";
            yield return DeviceName ?? "";
            yield return EnterpriseId ?? "";
            yield return EnterpriseName ?? "";
            yield return MaxDevices?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
            yield return IssueDate ?? "";
            yield return Platform ?? "";
            yield return ReleaseId ?? "";
            yield return SystemVersion ?? "";
            yield return SdkVersion ?? "";
            yield return LibraryName ?? "";
            yield return LibraryVersion ?? "";
            yield return LibraryHash ?? "";
            yield return CoreName ?? "";
            yield return CoreVersion ?? "";
            yield return CoreHash ?? "";
            yield return DriverName ?? "";
            yield return DriverVersion ?? "";
            yield return DriverHash ?? "";
            yield return SignatureAlgorithm ?? "";
            yield return SignatureFormat ?? "";
            yield return ExpirationDate ?? "";
            yield return ServiceHash ?? "";
        }

        /// <summary>
        /// Hands the 29-value sequence to PnSLicenseNative.CanonicalizeV3, so these bytes change
        /// whenever any listed field or its order changes.
        /// </summary>
        internal byte[] GetCanonicalBytesV3()
        {
            return PnSLicenseNative.CanonicalizeV3(GetSignedFieldValuesV3_29());
        }
    }

    /// <summary>
    /// Static helpers that locate bound components by fixed file names, and compute the hashes,
    /// versions, release ID and signature results recorded when a certificate is bound to a
    /// machine.
    /// </summary>
    internal static class PnSLicenseBind
    {
        public const string ProductType = "profinet";
        /// <summary>
        /// Service key name under which the Windows driver is registered; DriverServicePath below
        /// is built from the same name.
        /// </summary>
        public const string DriverServiceName = "GarlavexRT_PnS";
        public const string DriverFileName = "GarlavexRT_PnS.sys";
        /// <summary>
        /// Second driver file name accepted when the registered ImagePath points at it; the
        /// fallback file search looks only for DriverFileName.
        /// </summary>
        public const string DriverAltFileName = "GarlavexRT_PnS_alt.sys";
        public const string LinuxDriverFileName = "darrart_pns.ko";
        public const string NativeDllFileName = "Core.dll";
        public const string ServiceDllFileName = "Garlavex.PnS.Service.dll";
        public const string DriverParametersPath = @"SYSTEM\CurrentControlSet\Services\GarlavexRT_PnS\Parameters";
        public const string DriverServicePath = @"SYSTEM\CurrentControlSet\Services\GarlavexRT_PnS";

        /// <summary>
        /// Win32 registry calls return an error code directly, where 0 means success, and every
        /// caller below tests that return value.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int RegOpenKeyExW(IntPtr hKey, string lpSubKey, uint ulOptions, uint samDesired, out IntPtr phkResult);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int RegQueryValueExW(IntPtr hKey, string lpValueName, IntPtr lpReserved, out uint lpType, byte[] lpData, ref uint lpcbData);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// Decides which driver leaf names are acceptable at all. Off Windows only the Linux module
        /// name passes; on Windows either the main or the alt .sys name passes, compared ordinally,
        /// so a different case such as "GarlavexRT_PNS.sys" fails.
        /// </summary>
        public static bool IsAllowedDriverLeaf(string fileName)
        {
            if (!PnSNativeLibrary.IsWindows)
                return string.Equals(fileName, LinuxDriverFileName, StringComparison.Ordinal);
            return string.Equals(fileName, DriverFileName, StringComparison.Ordinal)
                || string.Equals(fileName, DriverAltFileName, StringComparison.Ordinal);
        }

        /// <summary>绑定证书中应记录的驱动叶名；ImagePath 为 alt 时沿用 alt 名。</summary>
        public static bool IsBindingDriverLeaf(string fileName)
        {
            // Stricter than IsAllowedDriverLeaf on Windows, because only the main .sys name
            // qualifies here.
            if (!PnSNativeLibrary.IsWindows)
                return string.Equals(fileName, LinuxDriverFileName, StringComparison.Ordinal);
            return string.Equals(fileName, DriverFileName, StringComparison.Ordinal);
        }

        /// <summary>
        /// On non-Windows hosts this name matches the bundled candidate that FindNativeDllPath
        /// probes under the base directory.
        /// </summary>
        public static string NativeLibraryFileName => PnSNativeLibrary.IsWindows ? NativeDllFileName : "libdarrapnetcore.so";

        /// <summary>
        /// The order of checks matters. Paths must all resolve before anything is hashed, hashes
        /// must normalize to non-empty text, versions and the release ID must be non-blank, and
        /// finally library, core and driver signatures must hold. The service DLL's hash and trust
        /// result are recorded without gating success, so a missing service DLL leaves them empty
        /// and false. Every failure returns the same generic message, except that a driver lookup
        /// note is appended in parentheses.
        /// </summary>
        public static bool TryCollectBindInfo(out PnSLicenseBindInfo info, out string error)
        {
            info = new PnSLicenseBindInfo();
            error = "";

            info.LibraryPath = FindLibraryPath();
            if (string.IsNullOrEmpty(info.LibraryPath)) { error = "本机组件校验未通过"; return false; }
            info.NativePath = FindNativeDllPath();
            if (string.IsNullOrEmpty(info.NativePath)) { error = "本机组件校验未通过"; return false; }
            info.DriverPath = FindDriverPath(out string driverNote);
            if (string.IsNullOrEmpty(info.DriverPath))
            {
                error = driverNote.Length == 0 ? "本机组件校验未通过" : $"本机组件校验未通过 ({driverNote})";
                return false;
            }

            // Raw hashes are normalized right after hashing; an empty result from a missing file
            // or a rejected format fails the next check.
            info.LibraryHash = ComputeFileHash(info.LibraryPath);
            info.CoreHash = ComputeFileHash(info.NativePath);
            info.DriverHash = ComputeFileHash(info.DriverPath);
            info.LibraryHash = PnSHex.NormalizeSha256Hex(info.LibraryHash);
            info.CoreHash = PnSHex.NormalizeSha256Hex(info.CoreHash);
            info.DriverHash = PnSHex.NormalizeSha256Hex(info.DriverHash);
            if (info.LibraryHash.Length == 0 || info.CoreHash.Length == 0 || info.DriverHash.Length == 0)
            {
                error = "本机组件校验未通过";
                return false;
            }
            string serviceDllPath = FindServiceDllPath();
            info.ServiceHash = PnSHex.NormalizeSha256Hex(ComputeFileHash(serviceDllPath));
            info.ServiceSigned = IsAuthenticodeTrusted(serviceDllPath);
            info.LibraryVersion = ReadFileVersion(info.LibraryPath);
            info.CoreVersion = ReadFileVersion(info.NativePath);
            info.DriverVersion = ReadDriverVersion(info.DriverPath);
            info.ReleaseId = ReadReleaseId(info.LibraryPath);
            if (string.IsNullOrWhiteSpace(info.LibraryVersion) || string.IsNullOrWhiteSpace(info.CoreVersion)
                || string.IsNullOrWhiteSpace(info.DriverVersion) || string.IsNullOrWhiteSpace(info.ReleaseId))
            {
                error = "本机组件校验未通过";
                return false;
            }
            info.LibrarySigned = IsAuthenticodeTrusted(info.LibraryPath);
            info.CoreSigned = IsAuthenticodeTrusted(info.NativePath);
            info.DriverSigned = IsDriverSignatureEvidenceSatisfied(info.DriverPath);
            if (!info.LibrarySigned || !info.CoreSigned || !info.DriverSigned)
            {
                error = "本机组件校验未通过";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Convenience accessors that re-resolve the path on each call and return the raw hash text
        /// without NormalizeSha256Hex; a component that cannot be found yields "".
        /// </summary>
        public static string GetLibraryHash() => ComputeFileHash(FindLibraryPath());
        public static string GetCoreHash() => ComputeFileHash(FindNativeDllPath());
        public static string GetReleaseId() => ReadReleaseId(FindLibraryPath());
        public static string GetDriverHash() => ComputeFileHash(FindDriverPath());
        public static string GetServiceHash() => ComputeFileHash(FindServiceDllPath());

        /// <summary>文件 SHA-256 hex；文件不在位时返回空串。</summary>
        public static string ComputeFileHash(string path)
        {
            // Missing or blank paths give "" rather than an exception, which lets callers chain
            // path lookup and hashing.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return "";
            return PnSLicenseNative.Sha256FileHexManaged(path);
        }

        public static string FindLibraryPath()
        {
            try
            {
                // The running assembly counts only if its exact file name is RallaNo.dll.
                // Otherwise the same name is looked for under the base directory.
                string loc = Assembly.GetExecutingAssembly().Location;
                // This early return checks only File.Exists and the Location file name, not the
                // exact directory listing that FirstExisting uses.
                if (!string.IsNullOrWhiteSpace(loc) && File.Exists(loc)
                    && string.Equals(Path.GetFileName(loc), "RallaNo.dll", StringComparison.Ordinal))
                    return loc;
            }
            catch (Exception ex)
            {
                // 坏状态落痕：取执行程序集位置失败不是正常"未提供"，而是运行时层面没法确认
                // 自己装在哪——值得在跟踪里留证，避免后续候选失败被误判为方位问题。
                string stackPart = ex.StackTrace ?? string.Empty;
                // Stack text is cut to 500 characters so one trace entry stays bounded; every
                // catch block below uses the same cut.
                if (stackPart.Length > 500) stackPart = stackPart.Substring(0, 500);
                Trace.TraceError("[Garlavex.PnS.PnSLicenseBind] FindLibraryPath 取执行程序集位置失败 (继续候选): {0}: {1}\n{2}", ex.GetType().Name, ex.Message, stackPart);
            }
            // When the executing assembly is not RallaNo.dll, CombineBase also falls back to the
            // AppDomain base directory, so this single candidate is base directory plus
            // RallaNo.dll.
            return FirstExisting(new[]
            {
                CombineBase("RallaNo.dll"),
            });
        }

        public static string FindNativeDllPath()
        {
            if (!PnSNativeLibrary.IsWindows)
            {
                // The GARLAVEX_PNS_CORE environment variable overrides the bundled copy, and the
                // fixed /opt path is the last resort. An unset variable contributes null, which is
                // skipped.
                return FirstExisting(new[]
                {
                    Environment.GetEnvironmentVariable("GARLAVEX_PNS_CORE"),
                    CombineBase("libdarrapnetcore.so"),
                    "/opt/garlavex/pns/lib/libdarrapnetcore.so"
                });
            }
            // Windows search order is the base directory, then a Service subfolder of it, then the
            // current working directory; the first exact match wins.
            return FirstExisting(new[]
            {
                CombineBase(NativeDllFileName),
                CombineBase(Path.Combine("Service", NativeDllFileName)),
                CombineCwd(NativeDllFileName),
            });
        }

        /// <summary>
        /// Uses the same three-step order as the Windows native DLL search, on every platform, and
        /// returns "" when nothing matches.
        /// </summary>
        public static string FindServiceDllPath()
        {
            return FirstExisting(new[]
            {
                CombineBase(ServiceDllFileName),
                CombineBase(Path.Combine("Service", ServiceDllFileName)),
                CombineCwd(ServiceDllFileName),
            });
        }

        public static string FindDriverPath() => FindDriverPath(out _);

        /// <summary>
        /// On Linux, the module path and any failure note come from PnSLinuxDriverImage. A resolved
        /// path is still rejected unless its leaf is the Linux module name and appears exactly in
        /// its directory, and then the note is replaced with the mismatch text. The Windows branch
        /// never sets a note.
        /// </summary>
        public static string FindDriverPath(out string note)
        {
            note = "";
            if (!PnSNativeLibrary.IsWindows)
            {
                string linuxPath = PnSLinuxDriverImage.Resolve(out note);
                if (linuxPath.Length == 0) return "";
                if (!IsAllowedDriverLeaf(Path.GetFileName(linuxPath)) || !HasExactLeaf(linuxPath))
                {
                    note = $"模块叶名或落点不符 ({linuxPath})";
                    return "";
                }
                return linuxPath;
            }
            return FindWindowsDriverPath();
        }

        /// <summary>探测 Windows 驱动镜像文件的绑定路径。</summary>
        private static string FindWindowsDriverPath()
        {
            // A registered service is authoritative: when ImagePath resolves but its leaf is not
            // an allowed name, or is not listed exactly in its folder, the result is "" and the
            // file-system candidates are not tried.
            string active = ResolveActiveDriverImagePath();
            if (!string.IsNullOrEmpty(active))
            {
                if (!IsAllowedDriverLeaf(Path.GetFileName(active)) || !HasExactLeaf(active))
                    return "";
                return active;
            }

            // SystemRoot falls back to C:\Windows when unset. Sysnative is the WOW64 alias through
            // which a 32-bit process reaches the 64-bit System32, and only the main driver name is
            // searched here.
            string winDir = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
            return FirstExisting(new[]
            {
                Path.Combine(winDir, "System32", "drivers", DriverFileName),
                Path.Combine(winDir, "Sysnative", "drivers", DriverFileName),
                CombineBase(DriverFileName),
                CombineCwd(DriverFileName),
            });
        }

        /// <summary>解析已注册驱动服务 ImagePath 到绝对文件路径（Windows 专用，SCM 注册表直读，不经 PowerShell）。</summary>
        private static string ResolveActiveDriverImagePath()
        {
            // Returns "" on non-Windows hosts, before any registry handle is opened.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return "";

            IntPtr hKey = IntPtr.Zero;
            try
            {
                // 0x80000002 is HKEY_LOCAL_MACHINE. The access mask requests query rights in the
                // 64-bit registry view, so a 32-bit process still reads the native service key.
                const uint KEY_QUERY_VALUE_WOW64_64KEY = 0x00000101u;
                if (RegOpenKeyExW(new IntPtr(unchecked((int)0x80000002)), DriverServicePath, 0, KEY_QUERY_VALUE_WOW64_64KEY, out hKey) != 0)
                    return "";

                uint valueType = 0;
                uint cb = 0;
                // First call passes a null buffer to learn the byte size; a zero size means an
                // empty value and is treated as no ImagePath.
                if (RegQueryValueExW(hKey, "ImagePath", IntPtr.Zero, out valueType, null, ref cb) != 0 || cb == 0)
                    return "";

                // Second call fills a buffer of exactly the reported size; cb may shrink to the
                // bytes actually written.
                byte[] buf = new byte[(int)cb];
                if (RegQueryValueExW(hKey, "ImagePath", IntPtr.Zero, out valueType, buf, ref cb) != 0)
                    return "";
                // REG_SZ (1) 与 REG_EXPAND_SZ (2) 均按 UTF-16 解码（UTF-16LE，小端主机 == Encoding.Unicode 无 BOM 解码）。
                if (valueType != 1 && valueType != 2)
                    return "";
                // Registry strings usually carry a trailing NUL terminator, which is removed
                // before trimming spaces.
                string raw = System.Text.Encoding.Unicode.GetString(buf).TrimEnd('\0').Trim();
                return NormalizeDriverImagePath(raw);
            }
            catch (Exception ex)
            {
                string stackPart = ex.StackTrace ?? string.Empty;
                if (stackPart.Length > 500) stackPart = stackPart.Substring(0, 500);
                Trace.TraceError("[Garlavex.PnS.PnSLicenseBind] ResolveActiveDriverImagePath 失败: {0}: {1}\n{2}", ex.GetType().Name, ex.Message, stackPart);
                return "";
            }
            finally
            {
                // The handle is closed only when the open succeeded, including when an early
                // return or an exception leaves the try block.
                if (hKey != IntPtr.Zero)
                    RegCloseKey(hKey);
            }
        }

        /// <summary>将 SCM ImagePath 规范化为绝对路径。</summary>
        private static string NormalizeDriverImagePath(string raw)
        {
            // Quotes are stripped and %VAR% references expanded first. Then "\??\C:\Drv\x.sys"
            // becomes "C:\Drv\x.sys", "\SystemRoot\System32\drivers\x.sys" and
            // "System32\drivers\x.sys" both become C:\Windows\System32\drivers\x.sys, and a bare
            // "x.sys" is placed under System32\drivers.
            if (string.IsNullOrWhiteSpace(raw)) return "";

            string winDir = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
            string t = Environment.ExpandEnvironmentVariables(raw.Trim().Trim('"'));

            if (t.StartsWith(@"\??\", StringComparison.OrdinalIgnoreCase))
                t = t.Substring(4);
            else if (t.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                t = Path.Combine(winDir, t.Substring(@"\SystemRoot\".Length));
            else if (t.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase))
                t = Path.Combine(winDir, t);
            else if (!Path.IsPathRooted(t))
                t = Path.Combine(winDir, "System32", "drivers", t);

            // GetFullPath canonicalizes segments such as ".." and throws on malformed paths;
            // either failure yields "".
            try { return Path.GetFullPath(t); }
            catch (Exception ex)
            {
                string stackPart = ex.StackTrace ?? string.Empty;
                if (stackPart.Length > 500) stackPart = stackPart.Substring(0, 500);
                Trace.TraceError("[Garlavex.PnS.PnSLicenseBind] NormalizeDriverImagePath 失败: {0}: {1}\n{2}", ex.GetType().Name, ex.Message, stackPart);
                return "";
            }
        }

        /// <summary>
        /// Returns the full trust result from IsAuthenticodeTrusted, not a parse of the certificate
        /// directory.
        /// </summary>
        public static bool IsPeAuthenticodePresent(string path) => IsAuthenticodeTrusted(path);

        /// <summary>本机组件 Authenticode 信任校验（仅 Windows）。</summary>
        public static bool IsAuthenticodeTrusted(string path)
        {
            // Off Windows this always returns false, and a missing file is also false before
            // native verification is called.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;
            return PnSLicenseNative.VerifyTrustManaged(path);
        }

        /// <summary>绑定目标的验签闭合：Windows 走 Authenticode；Linux 仅要求驱动文件在位。</summary>
        private static bool IsDriverSignatureEvidenceSatisfied(string path)
        {
            // On Linux, a non-blank path to an existing file is the only driver evidence required.
            if (PnSNativeLibrary.IsWindows)
                return IsAuthenticodeTrusted(path);
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        }

        /// <summary>读取 PE 可选头中的安全目录项，判断是否含 Authenticode 证书目录。
        /// 任一头区域越界都判否，绝不读越过本文件的数据。</summary>
        private static bool HasPeAuthenticodeDirectory(string path)
        {
            // Offsets follow the PE layout: e_lfanew sits at byte 60, and the data directory
            // starts 96 or 112 bytes into the optional header, which begins e_lfanew+24. The
            // security entry is directory slot 4, eight bytes each, hence +32. With e_lfanew = 128
            // and the 0x20B branch, the entry sits at 296, and the file must be at least 304 bytes
            // long.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            try
            {
                using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new BinaryReader(stream);

                // ---- DOS 头："MZ" 与 e_lfanew ----
                if (stream.Length < 64) return false;
                if (reader.ReadUInt16() != 0x5A4D) return false;
                stream.Seek(60, SeekOrigin.Begin);
                int eLfanew = reader.ReadInt32();
                // The upfront bound uses the larger 112-byte case, so the reads of the signature
                // and the two-byte value that chooses the layout stay inside the file.
                if (eLfanew <= 0 || eLfanew + 24 + 112 > stream.Length) return false;

                // ---- NT 头签名 "PE\0\0" ----
                stream.Seek(eLfanew, SeekOrigin.Begin);
                if (reader.ReadUInt32() != 0x00004550u) return false;

                stream.Seek(eLfanew + 4 + 16, SeekOrigin.Begin); // COFF 头偏移 16 处的可选头字段
                ushort optionalMagic = reader.ReadUInt16();
                int dd;
                // The two-byte value read above selects the data-directory base: 0x10B uses +96,
                // 0x20B uses +112, and any other value rejects the file.
                if (optionalMagic == 0x10B)
                    dd = eLfanew + 24 + 96;
                else if (optionalMagic == 0x20B)
                    dd = eLfanew + 24 + 112;
                else
                    return false;
                int certEntryOffset = dd + 4 * 8;

                // ---- DataDirectory[IMAGE_DIRECTORY_ENTRY_SECURITY] ----
                if (certEntryOffset + 8 > stream.Length) return false;
                stream.Seek(certEntryOffset, SeekOrigin.Begin);
                uint certVa = reader.ReadUInt32();   // offset 0 Virtual Address
                uint certSz = reader.ReadUInt32();   // offset 4 Size
                // Both the address and the size of the security directory entry must be non-zero
                // for a certificate directory to count as present.
                return certVa != 0 && certSz != 0;
            }
            catch (Exception ex)
            {
                // 坏状态落痕：读 PE 字段失败——记一笔再判否，绝不让异常外泄。
                string stackPart = ex.StackTrace ?? string.Empty;
                if (stackPart.Length > 500) stackPart = stackPart.Substring(0, 500);
                Trace.TraceError("[Garlavex.PnS.PnSLicenseBind] HasPeAuthenticodeDirectory 读取失败 ({0}): {1}: {2}\n{3}", path, ex.GetType().Name, ex.Message, stackPart);
                return false;
            }
        }

        /// <summary>
        /// The FileVersion string is preferred as written, trimmed. Otherwise the numeric parts are
        /// joined, for example major 2, minor 1, build 0 giving "2.1.0"; the private part is
        /// dropped, and all-zero parts give "".
        /// </summary>
        public static string ReadFileVersion(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return "";
            try
            {
                var info = FileVersionInfo.GetVersionInfo(path);
                if (!string.IsNullOrWhiteSpace(info.FileVersion)) return info.FileVersion.Trim();
                if (info.FileMajorPart != 0 || info.FileMinorPart != 0 || info.FileBuildPart != 0)
                    return $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}";
                // 不回退到 info.ProductVersion：绑定字段需要文件版本资源，ProductVersion 是产品版本语义，二者不能混用。
            }
            catch (Exception ex)
            {
                // 坏状态落痕：文件版本资源读取异常时返回 "" 即正常"字段缺省"，但要留下痕迹，便于后续排查 IO/权限异常链。
                string stackPart = ex.StackTrace ?? string.Empty;
                if (stackPart.Length > 500) stackPart = stackPart.Substring(0, 500);
                Trace.TraceError("[Garlavex.PnS.PnSLicenseBind] 读文件版本资源失败 ({0}): {1}: {2}\n{3}", path, ex.GetType().Name, ex.Message, stackPart);
            }
            return "";
        }

        /// <summary>
        /// Same as the two-argument form, with the note discarded.
        /// </summary>
        public static string ReadDriverVersion(string path) => ReadDriverVersion(path, out _);

        /// <summary>驱动模块版本。Windows：PE 文件版本资源；
        /// Linux：由模块镜像读取。失败写 note 说明。</summary>
        public static string ReadDriverVersion(string path, out string note)
        {
            // Windows returns the PE resource version with an empty note. Linux reports a missing
            // module in the note before delegating to PnSLinuxDriverImage.
            note = "";
            if (PnSNativeLibrary.IsWindows)
                return ReadFileVersion(path);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                note = "模块文件不在位";
                return "";
            }
            return PnSLinuxDriverImage.ReadVersion(path, out note);
        }

        /// <summary>
        /// The release ID is the library's ProductVersion, kept only if it passes IsReleaseId. For
        /// example "3.2.1+build.7" is kept, and a null, spaced or over-long value gives "".
        /// </summary>
        public static string ReadReleaseId(string libraryPath)
        {
            if (string.IsNullOrWhiteSpace(libraryPath) || !File.Exists(libraryPath)) return "";
            try
            {
                string value = FileVersionInfo.GetVersionInfo(libraryPath).ProductVersion;
                return IsReleaseId(value) ? value : "";
            }
            catch (Exception ex)
            {
                string stackPart = ex.StackTrace ?? string.Empty;
                if (stackPart.Length > 500) stackPart = stackPart.Substring(0, 500);
                Trace.TraceError("[Garlavex.PnS.PnSLicenseBind] ReadReleaseId 失败 ({0}): {1}: {2}\n{3}", libraryPath, ex.GetType().Name, ex.Message, stackPart);
                return "";
            }
        }

        private static bool IsReleaseId(string value)
        {
            // Accepts 1 to 128 characters. The first must be an ASCII letter or digit, and the
            // rest may also be '.', '_', '+' or '-', so "-rc1" fails on its first character.
            if (string.IsNullOrEmpty(value) || value.Length > 128 || !IsReleaseIdCharacter(value[0], true)) return false;
            for (int i = 1; i < value.Length; i++)
            {
                if (!IsReleaseIdCharacter(value[i], false)) return false;
            }
            return true;
        }

        private static bool IsReleaseIdCharacter(char value, bool first)
        {
            bool alnum = (value >= 'A' && value <= 'Z') || (value >= 'a' && value <= 'z') || (value >= '0' && value <= '9');
            if (alnum) return true;
            return !first && (value == '.' || value == '_' || value == '+' || value == '-');
        }

        /// <summary>候选路径必须 existing 而且 leaf exact（逐目录枚举文件名 ordinal 比较），
        /// 大小写不敏感文件系统的近似命中不算数。</summary>
        private static string FirstExisting(string[] candidates)
        {
            // Candidates are tried in array order. Null or empty entries, such as an unset
            // environment variable, fail HasExactLeaf and are skipped, and "" is returned when
            // none match.
            foreach (string p in candidates)
            {
                if (HasExactLeaf(p)) return p;
            }
            return "";
        }

        /// <summary>叶名与目录中任一文件精确相等（Ordinal）——Windows 大小写不敏感文件系统上
        /// ApplicationBase\GarlavexRT_PNS.SYS 这样的近似命中会被挡在门外。</summary>
        private static bool HasExactLeaf(string path)
        {
            // A path without a directory part, such as a bare "Core.dll", has no directory to list
            // and is rejected.
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                string dir = Path.GetDirectoryName(path);
                string leaf = Path.GetFileName(path);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
                // Lists only files, not subfolders, and compares each leaf ordinally, so the cost
                // grows with the directory size.
                foreach (string f in Directory.GetFiles(dir))
                {
                    if (string.Equals(Path.GetFileName(f), leaf, StringComparison.Ordinal)) return true;
                }
            }
            catch (Exception ex)
            {
                string stackPart = ex.StackTrace ?? string.Empty;
                if (stackPart.Length > 500) stackPart = stackPart.Substring(0, 500);
                Trace.TraceError("[Garlavex.PnS.PnSLicenseBind] HasExactLeaf 列举失败 ({0}): {1}: {2}\n{3}", path, ex.GetType().Name, ex.Message, stackPart);
                return false;
            }
            return false;
        }

        /// <summary>
        /// The base directory is recomputed on every call, with no caching. The outer catch covers
        /// Path.Combine rejecting invalid characters, and an unusable base gives "".
        /// </summary>
        private static string CombineBase(string fileName)
        {
            try
            {
                // RallaNo.dll 自身所在目录优先于 AppDomain 基目录，
                // 使绑定根与库自身所在目录唯一确定——不再受 host 放置布局影响。
                string baseDir = null;
                try
                {
                    // The base directory is used only when the executing assembly really is
                    // RallaNo.dll. For any other file name, or an empty Location as in
                    // single-file hosting, it falls back to AppDomain.BaseDirectory.
                    string loc = Assembly.GetExecutingAssembly().Location;
                    if (!string.IsNullOrWhiteSpace(loc) && File.Exists(loc)
                        && string.Equals(Path.GetFileName(loc), "RallaNo.dll", StringComparison.Ordinal))
                        baseDir = Path.GetDirectoryName(loc);
                }
                catch (Exception ex)
                {
                    // 坏状态落痕：与 FindLibraryPath 同向——能否定位自己本身是环境事实，记痕后回退 AppDomain 基目录。
                    string stackPart = ex.StackTrace ?? string.Empty;
                    if (stackPart.Length > 500) stackPart = stackPart.Substring(0, 500);
                    Trace.TraceError("[Garlavex.PnS.PnSLicenseBind] CombineBase 取执行程序集位置失败 (继续候选): {0}: {1}\n{2}", ex.GetType().Name, ex.Message, stackPart);
                    baseDir = null;
                }
                // AppDomain base directory is the fallback whenever the assembly location did not
                // qualify or could not be read.
                if (string.IsNullOrEmpty(baseDir))
                    baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (string.IsNullOrEmpty(baseDir)) return "";
                return Path.Combine(baseDir, fileName);
            }
            catch (Exception ex)
            {
                string stackPart = ex.StackTrace ?? string.Empty;
                if (stackPart.Length > 500) stackPart = stackPart.Substring(0, 500);
                Trace.TraceError("[Garlavex.PnS.PnSLicenseBind] CombineBase 失败 ({0}): {1}: {2}\n{3}", fileName, ex.GetType().Name, ex.Message, stackPart);
                return "";
            }
        }

        /// <summary>
        /// The result depends on the process's current working directory at call time, which may
        /// differ between calls.
        /// </summary>
        private static string CombineCwd(string fileName)
        {
            try
            {
                // A relative file name is resolved against the working directory; a malformed name
                // throws, and the catch turns that into "".
                return Path.GetFullPath(fileName);
            }
            catch (Exception ex)
            {
                string stackPart = ex.StackTrace ?? string.Empty;
                if (stackPart.Length > 500) stackPart = stackPart.Substring(0, 500);
                Trace.TraceError("[Garlavex.PnS.PnSLicenseBind] CombineCwd 失败 ({0}): {1}: {2}\n{3}", fileName, ex.GetType().Name, ex.Message, stackPart);
                return "";
            }
        }
    }
}

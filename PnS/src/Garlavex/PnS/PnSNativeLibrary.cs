/*
 * Loads the native core library and turns its exports into delegates. EnsureResolverInstalled
 * registers ResolveCoreLibrary once as this assembly's DllImport resolver. That resolver only
 * handles Core.dll. On Windows it returns zero so default loading applies; on Linux it tries the
 * environment variable, the application directory, the install path and then a bare library name,
 * recording one reason per failed step for the final exception. BindLazy defers BindNow until
 * first use. BindNow then gets a handle from GetCoreHandle, which caches one handle per OS branch
 * under its own lock, and resolves the named symbol.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;

namespace Garlavex.PnS
{
    /// <summary>
    /// 原生核心库加载器。
    /// 【Windows】库名 Core.dll 交还默认解析器加载。
    /// 【Linux】解析链 (依次尝试):
    ///   (1) 环境变量 GARLAVEX_PNS_CORE 显式路径 (故障排查覆盖)
    ///   (2) 应用程序目录下的 libdarrapnetcore.so
    ///   (3) 默认安装路径 /opt/garlavex/pns/lib/libdarrapnetcore.so
    ///   (4) 按库名 darrapnetcore 交系统动态链接器搜索
    /// 全部失败时抛出含各次尝试原因的 DllNotFoundException。
    /// 导出按需懒绑定为委托, 缺失即抛 EntryPointNotFoundException。
    /// </summary>
    internal static class PnSNativeLibrary
    {
        internal const string CoreLibraryName = "Core.dll";
        internal const string CoreLibraryEnvVar = "GARLAVEX_PNS_CORE";
        internal const string LinuxCoreLibraryFileName = "libdarrapnetcore.so";
        internal const string LinuxCoreLibraryName = "darrapnetcore";
        internal const string LinuxInstallPrefix = "/opt/garlavex/pns";
        internal const string LinuxCoreLibraryDefaultPath = LinuxInstallPrefix + "/lib/" + LinuxCoreLibraryFileName;
        internal const string LinuxDeviceNode = "/dev/darrart_pns";

        /// <summary>
        /// Evaluated once at type initialization; IsWindows exposes it with
        /// SupportedOSPlatformGuard so the platform analyzer treats code inside an IsWindows check
        /// as Windows-only.
        /// </summary>
        private static readonly bool IsWindowsOs = ResolveIsWindows();

        /// <summary>
        /// Three separate locks, so installing the resolver and caching either handle never contend
        /// with one another.
        /// </summary>
        private static readonly object ResolverGate = new object();
        private static readonly object LinuxHandleGate = new object();
        private static readonly object WindowsHandleGate = new object();
        private static bool _resolverInstalled;
        private static IntPtr _linuxHandle;
        private static IntPtr _windowsHandle;

        [SupportedOSPlatformGuard("windows")]
        internal static bool IsWindows => IsWindowsOs;

        /// <summary>
        /// Double-checked install: the volatile read is the lock-free fast path, and the recheck
        /// inside the lock stops a second SetDllImportResolver call, which the runtime rejects for
        /// an assembly that already has a resolver.
        /// </summary>
        internal static void EnsureResolverInstalled()
        {
            if (Volatile.Read(ref _resolverInstalled))
            {
                return;
            }
            lock (ResolverGate)
            {
                if (_resolverInstalled)
                {
                    return;
                }
                NativeLibrary.SetDllImportResolver(typeof(PnSNativeLibrary).Assembly, ResolveCoreLibrary);
                // Written only after the resolver is registered, so a thread that sees true on the
                // fast path never skips an install still in progress.
                Volatile.Write(ref _resolverInstalled, true);
            }
        }

        private static bool ResolveIsWindows() => OperatingSystem.IsWindows();

        /// <summary>
        /// Returning IntPtr.Zero tells the runtime to fall back to its default probing, so other
        /// libraries pass through untouched; the name match ignores case, so "core.dll" is also
        /// intercepted.
        /// </summary>
        private static IntPtr ResolveCoreLibrary(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (!string.Equals(libraryName, CoreLibraryName, StringComparison.OrdinalIgnoreCase))
            {
                return IntPtr.Zero;
            }
            if (IsWindows)
            {
                // Windows 交还默认解析器。
                return IntPtr.Zero;
            }
            return LoadLinuxCoreLibrary(assembly, searchPath);
        }

        /// <summary>
        /// Steps run in priority order and the first success returns. With nothing installed and
        /// the variable unset, attempts ends with four entries: variable unset, app-directory file
        /// missing, default path missing, linker search failed.
        /// </summary>
        private static IntPtr LoadLinuxCoreLibrary(Assembly assembly, DllImportSearchPath? searchPath)
        {
            var attempts = new List<string>();

            // (1) 环境变量显式覆盖 (故障排查用): 须指向完整 so 文件路径
            string explicitPath = Environment.GetEnvironmentVariable(CoreLibraryEnvVar);
            // An empty variable counts as unset, so exporting GARLAVEX_PNS_CORE= does not stop the
            // later steps from being tried.
            if (string.IsNullOrEmpty(explicitPath))
            {
                attempts.Add("环境变量 " + CoreLibraryEnvVar + " 未设置");
            }
            else if (TryLoadByPath(explicitPath, assembly, searchPath, attempts, out IntPtr overrideHandle))
            {
                return overrideHandle;
            }

            // (2) 应用程序目录 (随发行版部署的库版本优先于系统安装)
            if (TryLoadByPath(System.IO.Path.Combine(AppContext.BaseDirectory, LinuxCoreLibraryFileName), assembly, searchPath, attempts, out IntPtr baseHandle, "应用目录"))
            {
                return baseHandle;
            }

            // (3) 默认安装路径
            if (TryLoadByPath(LinuxCoreLibraryDefaultPath, assembly, searchPath, attempts, out IntPtr defaultHandle))
            {
                return defaultHandle;
            }

            // (4) 交给系统动态链接器按库名搜索
            if (NativeLibrary.TryLoad(LinuxCoreLibraryName, assembly, searchPath, out IntPtr systemHandle))
            {
                return systemHandle;
            }
            attempts.Add("按名 " + LinuxCoreLibraryName + " 交动态链接器搜索 → 未找到");

            // Each reason is numbered in the message, so a support log shows which candidate
            // failed and why.
            throw new DllNotFoundException(BuildLoadFailureMessage(attempts));
        }

        /// <summary>
        /// 按完整文件路径直接 NativeLibrary.TryLoad: 路径为空、是目录、文件不存在、底层加载失败
        /// 均作为失败原因写进诊断。
        /// </summary>
        private static bool TryLoadByPath(string path, Assembly assembly, DllImportSearchPath? searchPath, List<string> attempts, out IntPtr handle, string? sourceLabel = null)
        {
            handle = IntPtr.Zero;
            string sourcePrefix = sourceLabel == null ? string.Empty : sourceLabel + " ";
            if (string.IsNullOrEmpty(path))
            {
                attempts.Add(sourcePrefix + "候选路径为空");
                return false;
            }
            // Checked before File.Exists, because File.Exists is false for a directory and would
            // otherwise report a misleading "file does not exist".
            if (Directory.Exists(path))
            {
                attempts.Add(sourcePrefix + path + " → 这是目录, 需要 " + LinuxCoreLibraryFileName + " 的完整文件路径");
                return false;
            }
            if (!File.Exists(path))
            {
                attempts.Add(sourcePrefix + path + " → 文件不存在");
                return false;
            }
            try
            {
                if (NativeLibrary.TryLoad(path, assembly, searchPath, out handle))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                attempts.Add(sourcePrefix + path + " → " + ex.GetType().Name + ": " + ex.Message);
                handle = IntPtr.Zero;
                return false;
            }
            // Reached when TryLoad returns false without throwing; the text lists typical causes
            // rather than a confirmed one.
            attempts.Add(sourcePrefix + path + " → 加载被拒 (架构不符 / 依赖库缺失 / 无执行权限)");
            handle = IntPtr.Zero;
            return false;
        }

        /// <summary>
        /// Produces "(1) reason | (2) reason ..." followed by the install prefix and device node,
        /// giving one line of context for diagnosis.
        /// </summary>
        private static string BuildLoadFailureMessage(List<string> attempts)
        {
            var sb = new StringBuilder();
            sb.Append("无法加载 PnS 原生核心库 ").Append(LinuxCoreLibraryFileName).Append("。已尝试: ");
            for (int i = 0; i < attempts.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(" | ");
                }
                sb.Append('(').Append(i + 1).Append(") ").Append(attempts[i]);
            }
            sb.Append("。安装前缀: ").Append(LinuxInstallPrefix).Append("; 设备节点: ").Append(LinuxDeviceNode);
            return sb.ToString();
        }

        /// <summary>懒加载绑定: 首次使用时把核心库导出绑定为委托。</summary>
        internal static Lazy<T> BindLazy<T>(string windowsEntryPoint, string linuxSymbol) where T : Delegate
        {
            return new Lazy<T>(() => (T)BindNow(typeof(T), windowsEntryPoint, linuxSymbol));
        }

        private static Delegate BindNow(Type delegateType, string windowsEntryPoint, string linuxSymbol)
        {
            IntPtr handle = GetCoreHandle();
            string symbol = IsWindows ? windowsEntryPoint : linuxSymbol;
            // A zero address counts as missing even when TryGetExport reports success.
            if (!NativeLibrary.TryGetExport(handle, symbol, out IntPtr exportAddress) || exportAddress == IntPtr.Zero)
            {
                throw new EntryPointNotFoundException("核心库缺导出 " + symbol + (IsWindows ? "" : " (Linux 按 C 符号名取; D_NNNN 只是 Windows PE 导出别名)") + "。库: " + (IsWindows ? CoreLibraryName : LinuxCoreLibraryFileName));
            }
            return Marshal.GetDelegateForFunctionPointer(exportAddress, delegateType);
        }

        /// <summary>
        /// On Windows NativeLibrary.Load throws on failure, leaving the handle zero so a later call
        /// retries. The Linux branch calls LoadLinuxCoreLibrary directly, so binding works whether
        /// or not the resolver was installed.
        /// </summary>
        private static IntPtr GetCoreHandle()
        {
            if (IsWindows)
            {
                lock (WindowsHandleGate)
                {
                    if (_windowsHandle == IntPtr.Zero)
                    {
                        _windowsHandle = NativeLibrary.Load(CoreLibraryName);
                    }
                    return _windowsHandle;
                }
            }
            lock (LinuxHandleGate)
            {
                if (_linuxHandle == IntPtr.Zero)
                {
                    // default passes a null search path, so TryLoad uses its default search flags
                    // for every candidate.
                    _linuxHandle = LoadLinuxCoreLibrary(typeof(PnSNativeLibrary).Assembly, default);
                }
                return _linuxHandle;
            }
        }
    }
}

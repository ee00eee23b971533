namespace Garlavex.PnS;

// DriverImageConst
// PnS 驱动镜像层常量。
internal static class DriverImageConst
{
    // Linux 模块常量
    // 模块名只放 leaf 名称，保留 ko 后缀用于准备态检查
    internal const string LinuxModuleName      = "darrart_pns";
    /// <summary>
    /// Keeps the ".ko" suffix so the readiness check can match the file on disk, while
    /// LinuxModuleName stays bare to match the /sys/module entry.
    /// </summary>
    internal const string LinuxModuleLeafName  = "darrart_pns.ko";
    // /proc 和 /sys 都是内核态导出的状态伪文件，只读无副作用
    // 用于准备态判定模块已加载
    internal const string LinuxKernelReleasePath = "/proc/sys/kernel/osrelease";
    /// <summary>
    /// Built from LinuxModuleName, so renaming the module moves this path and the version path with
    /// it.
    /// </summary>
    internal const string LinuxSysModuleDir    = "/sys/module/" + LinuxModuleName;
    internal const string LinuxSysModuleVersionPath = LinuxSysModuleDir + "/version";
    // 辅助进程等待 3 秒，超时后再等 1 秒结束进程
    internal const int LinuxHelperTimeoutMilliseconds  = 3000;
    /// <summary>
    /// Added on top of the 3000 ms timeout, so a hung helper costs at most about 4 seconds.
    /// </summary>
    internal const int LinuxHelperKillWaitMilliseconds = 1000;

    internal static bool IsSafeKernelRelease(string? value)
    {
        // The release string is later used as a path segment, so ".", ".." and overlong values are
        // rejected outright.
        if (string.IsNullOrEmpty(value) || value.Length > 128 ||
            value == "." || value == "..")
            return false;
        foreach (char c in value)
        {
            // Only ASCII letters, digits and . _ + - pass; '/' and any non-ASCII char fail.
            bool ok = (c >= '0' && c <= '9') ||
                      (c >= 'a' && c <= 'z') ||
                      (c >= 'A' && c <= 'Z') ||
                      c == '.' || c == '_' || c == '+' || c == '-';
            if (!ok) return false;
        }
        return true;
    }

    // Linux 模块根目录
    internal static readonly string[] LinuxModuleRoots =
        { "/lib/modules", "/usr/lib/modules" };

    // Linux modules 下具体放驱动的相对子目录
    internal static readonly string[] LinuxModuleSubdirs =
        { "updates/dkms", "extra/garlavex",
          "updates", "extra", "kernel/drivers/garlavex", "kernel" };
}

using System;
using System.Diagnostics;
using System.IO;

namespace Garlavex.PnS;

/// <summary>
/// Linux 驱动模块镜像: 按运行内核版本找 darrart_pns.ko, 读已加载模块版本 (否则经 modinfo)。
/// 找不到时返回空串, note 写明原因。
/// </summary>
internal static class PnSLinuxDriverImage
{
    internal static string Resolve(out string note)
    {
        string release;
        try
        {
            // Trim drops the trailing newline of the release file.
            release = File.ReadAllText(DriverImageConst.LinuxKernelReleasePath).Trim();
        }
        catch (Exception ex)
        {
            note = "读内核版本失败 (" + DriverImageConst.LinuxKernelReleasePath + "): " + ex.GetType().Name + ": " + ex.Message;
            return "";
        }
        // The release becomes a path segment below, so it is checked before any path is built from
        // it.
        if (!DriverImageConst.IsSafeKernelRelease(release))
        {
            note = "内核版本串非法: " + release;
            return "";
        }

        // Roots are tried in order, with each subdirectory tried inside a root. The first existing
        // file wins and leaves note empty.
        foreach (string root in DriverImageConst.LinuxModuleRoots)
        {
            foreach (string subdir in DriverImageConst.LinuxModuleSubdirs)
            {
                string candidate = Path.Combine(root, release, subdir, DriverImageConst.LinuxModuleLeafName);
                if (File.Exists(candidate))
                {
                    note = "";
                    return candidate;
                }
            }
        }
        note = "未找到 " + DriverImageConst.LinuxModuleLeafName + " (内核 " + release + ")";
        return "";
    }

    internal static string ReadVersion(string path, out string note)
    {
        note = "";
        try
        {
            // A version from the loaded module takes precedence over the file at path; modinfo
            // runs only when none is readable.
            if (File.Exists(DriverImageConst.LinuxSysModuleVersionPath))
            {
                string loaded = File.ReadAllText(DriverImageConst.LinuxSysModuleVersionPath).Trim();
                if (loaded.Length > 0)
                {
                    return loaded;
                }
            }

            var start = new ProcessStartInfo("modinfo")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            // ArgumentList passes each item as one argument without quoting, so a path with spaces
            // stays whole.
            start.ArgumentList.Add("-F");
            start.ArgumentList.Add("version");
            start.ArgumentList.Add(path);
            using var helper = Process.Start(start);
            // Output is read while modinfo runs, so a full pipe cannot stall it before WaitForExit
            // returns.
            var output = helper.StandardOutput.ReadToEndAsync();
            if (!helper.WaitForExit(DriverImageConst.LinuxHelperTimeoutMilliseconds))
            {
                // On timeout the whole process tree is killed and given a short wait; the caller
                // gets an empty string and the note.
                helper.Kill(true);
                helper.WaitForExit(DriverImageConst.LinuxHelperKillWaitMilliseconds);
                note = "modinfo 超时";
                return "";
            }
            string version = output.Result.Trim();
            // An empty version is still returned as empty, with the exit code in the note.
            if (version.Length == 0)
            {
                note = "模块未带版本 (modinfo 退出码 " + helper.ExitCode + ")";
            }
            return version;
        }
        catch (Exception ex)
        {
            note = "读模块版本失败: " + ex.GetType().Name + ": " + ex.Message;
            return "";
        }
    }
}

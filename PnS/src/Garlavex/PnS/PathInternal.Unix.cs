using System;

namespace Garlavex.PnS;

internal static class PathInternal
{
    /// <summary>
    /// Non-Windows always returns "/"; on Windows a blank or unset SystemDrive falls back to "C:\",
    /// and a set value gets exactly one trailing backslash, so "D:" and "D:\\" both give "D:\".
    /// </summary>
    internal static string GetSystemDriveRoot()
    {
        // Mac / Linux 统一返回 "/"
        // Windows 读环境变量; 未定义时回落 C:
        return !PnSNativeLibrary.IsWindows ? "/" : Environment.GetEnvironmentVariable("SystemDrive") is { } v && !string.IsNullOrWhiteSpace(v) ? v.TrimEnd('\\') + "\\" : "C:\\";
    }
}

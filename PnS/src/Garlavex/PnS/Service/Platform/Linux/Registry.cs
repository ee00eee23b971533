/*
 * Mirrors the shape of Microsoft.Win32.Registry, forwarding LocalMachine, CurrentUser and
 * OpenBaseKey to RegistryKey.OpenBaseKey.
 */
namespace Garlavex.PnS.Service.Platform.Linux;

//
// Linux 注册表替身门面 — 与 Microsoft.Win32.Registry 同形.
// HKLM→LocalMachine, HKCU→CurrentUser.
//
internal static class Registry
{
    /// <summary>
    /// Each property access opens a fresh base key using the default view.
    /// </summary>
    internal static RegistryKey LocalMachine => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
    internal static RegistryKey CurrentUser => RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);

    internal static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view)
        => RegistryKey.OpenBaseKey(hive, view);
}

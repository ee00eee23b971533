/*
 * Declares registry-style enums for hives, views, permission checks, value options and value kinds
 * under the Linux platform namespace, with no logic of its own.
 */
namespace Garlavex.PnS.Service.Platform.Linux;

internal enum RegistryHive
{
    LocalMachine,
    CurrentUser,
}

internal enum RegistryView
{
    Default,
    Registry32,
    Registry64,
}

internal enum RegistryKeyPermissionCheck
{
    Default,
    ReadSubTree,
    ReadWriteSubTree,
}

internal enum RegistryValueOptions
{
    None,
    DoNotExpandEnvironmentNames,
}

internal enum RegistryValueKind
{
    /// <summary>
    /// The explicit values skip 5, 6, 8, 9 and 10, and only None is negative, so 0 belongs to
    /// Unknown.
    /// </summary>
    None = -1,
    Unknown = 0,
    String = 1,
    ExpandString = 2,
    Binary = 3,
    DWord = 4,
    MultiString = 7,
    QWord = 11,
}

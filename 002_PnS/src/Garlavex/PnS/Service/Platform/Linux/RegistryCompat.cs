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
